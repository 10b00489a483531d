// RSSDataReader: reads the rows of a command's results, one result per statement.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using EvdeFen.Sql;
using rro230o;

namespace System.Data.CData.RSS {
	public sealed class RSSDataReader : DbDataReader {
		/// <summary>
		/// columns[i] and results[i] describe the same result i. Every row is already held in
		/// memory, so the reader only moves two cursors over these lists.
		/// </summary>
		private readonly List<ColumnInfo[]> columns;
		private readonly List<List<object[]>> results;
		/// <summary>
		/// result starts at 0, so the first result is current without calling NextResult. row
		/// starts at -1, before the first row, so Read must be called before any value is read.
		/// </summary>
		private int result, row = -1;
		private bool closed;

		internal event EventHandler Closed;

		internal RSSDataReader(List<ColumnInfo[]> columns, List<List<object[]>> results) {
			this.columns = columns;
			this.results = results;
		}

		/// <summary>
		/// Past the last result, an empty column set is returned, so FieldCount becomes 0 instead
		/// of an index error.
		/// </summary>
		private ColumnInfo[] Columns { get { return result < columns.Count ? columns[result] : new ColumnInfo[0]; } }
		/// <summary>
		/// Likewise, an empty row list past the last result makes Read and HasRows return false.
		/// </summary>
		private List<object[]> Rows { get { return result < results.Count ? results[result] : new List<object[]>(); } }

		public override int Depth { get { return 0; } }
		public override int FieldCount { get { return Columns.Length; } }
		public override bool HasRows { get { return Rows.Count > 0; } }
		public override bool IsClosed { get { return closed; } }
		/// <summary>
		/// -1 is reported for every result, including reads.
		/// </summary>
		public override int RecordsAffected { get { return -1; } }
		public override object this[int ordinal] { get { return GetValue(ordinal); } }
		public override object this[string name] { get { return GetValue(name); } }

		/// <summary>
		/// row advances even when Read returns false, so afterwards row equals Rows.Count and
		/// GetValue throws. A closed reader returns false without moving.
		/// </summary>
		public override bool Read() { return !closed && ++row < Rows.Count; }

		/// <summary>
		/// Resets the row cursor for the next result. With two results, the first call moves result
		/// to 1 and returns true, and the second moves it to 2 and returns false.
		/// </summary>
		public override bool NextResult() {
			row = -1;
			return ++result < results.Count;
		}

		public override void Close() {
			// Close can be called repeatedly, and the Closed event is raised only on the first
			// call.
			if (closed) return;
			closed = true;
			if (Closed != null) Closed(this, EventArgs.Empty);
		}

		public override string GetName(int ordinal) { return Columns[ordinal].GetColumnName(); }

		/// <summary>
		/// Names match ignoring case, and the first matching column wins. An unknown name throws
		/// IndexOutOfRangeException rather than returning -1.
		/// </summary>
		public override int GetOrdinal(string name) {
			ColumnInfo[] all = Columns;
			for (int index = 0; index < all.Length; index++)
				if (string.Equals(all[index].GetColumnName(), name, StringComparison.OrdinalIgnoreCase)) return index;
			throw new IndexOutOfRangeException("No column named " + name + ".");
		}

		public override string GetDataTypeName(int ordinal) { return DataTypes.Name(Columns[ordinal].GetDataType()); }

		/// <summary>
		/// Maps the column's numeric type code to a CLR type. Any code not listed here falls back
		/// to string.
		/// </summary>
		public override Type GetFieldType(int ordinal) {
			switch (Columns[ordinal].GetDataType()) {
			case 1: return typeof(byte[]);
			case 2: return typeof(bool);
			case 3: return typeof(byte);
			case 4: return typeof(short);
			case 5: case 6: case 14: return typeof(DateTime);
			case 7: return typeof(decimal);
			case 8: case 9: return typeof(double);
			case 11: return typeof(int);
			case 12: return typeof(long);
			default: return typeof(string);
			}
		}

		public override object GetValue(int ordinal) {
			// Throws before the first Read and after Read has returned false. A null stored in the
			// row is returned as DBNull.Value.
			if (row < 0 || row >= Rows.Count) throw new InvalidOperationException("There is no current row.");
			return Rows[row][ordinal] ?? DBNull.Value;
		}

		/// <summary>The value of the named column in the current row.</summary>
		public object GetValue(string name) { return GetValue(GetOrdinal(name)); }

		public override int GetValues(object[] values) {
			// Copies only as many values as both the array and the row hold. A 3-slot array on a
			// 5-column row gets 3.
			int count = Math.Min(values.Length, FieldCount);
			for (int index = 0; index < count; index++) values[index] = GetValue(index);
			return count;
		}

		public override bool IsDBNull(int ordinal) { return GetValue(ordinal) == DBNull.Value; }

		/// <summary>
		/// The typed getters convert with Convert.ChangeType under the invariant culture, so a
		/// stored string "12" comes back from GetInt32 as 12.
		/// </summary>
		private T As<T>(int ordinal) { return (T)Convert.ChangeType(GetValue(ordinal), typeof(T), CultureInfo.InvariantCulture); }

		public override bool GetBoolean(int ordinal) { return As<bool>(ordinal); }
		public override byte GetByte(int ordinal) { return As<byte>(ordinal); }
		public override char GetChar(int ordinal) { return As<char>(ordinal); }
		public override DateTime GetDateTime(int ordinal) { return As<DateTime>(ordinal); }
		public override decimal GetDecimal(int ordinal) { return As<decimal>(ordinal); }
		public override double GetDouble(int ordinal) { return As<double>(ordinal); }
		public override float GetFloat(int ordinal) { return As<float>(ordinal); }
		/// <summary>
		/// The Guid is parsed from the column's string form.
		/// </summary>
		public override Guid GetGuid(int ordinal) { return new Guid(GetString(ordinal)); }
		public override short GetInt16(int ordinal) { return As<short>(ordinal); }
		public override int GetInt32(int ordinal) { return As<int>(ordinal); }
		public override long GetInt64(int ordinal) { return As<long>(ordinal); }
		public override string GetString(int ordinal) { return As<string>(ordinal); }

		/// <summary>
		/// A null buffer asks for the total length. Otherwise count is clamped to the bytes left,
		/// never below 0: 10 bytes read from offset 8 with length 5 copy 2.
		/// </summary>
		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) {
			byte[] data = (byte[])GetValue(ordinal);
			if (buffer == null) return data.Length;
			int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			Array.Copy(data, dataOffset, buffer, bufferOffset, count);
			return count;
		}

		/// <summary>
		/// Same contract as GetBytes, applied to the characters of the string value.
		/// </summary>
		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) {
			string data = GetString(ordinal);
			if (buffer == null) return data.Length;
			int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
			data.CopyTo((int)dataOffset, buffer, bufferOffset, count);
			return count;
		}

		public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

		/// <summary>The columns of the current result: name, ordinal, type, size, precision, scale and key.</summary>
		public override DataTable GetSchemaTable() {
			DataTable schema = new DataTable("SchemaTable");
			schema.Columns.Add("ColumnName");
			schema.Columns.Add("ColumnOrdinal", typeof(int));
			schema.Columns.Add("ColumnSize", typeof(int));
			schema.Columns.Add("NumericPrecision", typeof(int));
			schema.Columns.Add("NumericScale", typeof(int));
			schema.Columns.Add("DataType", typeof(Type));
			schema.Columns.Add("DataTypeName");
			schema.Columns.Add("IsKey", typeof(bool));
			schema.Columns.Add("AllowDBNull", typeof(bool));
			schema.Columns.Add("IsReadOnly", typeof(bool));
			ColumnInfo[] all = Columns;
			// One schema row per column of the current result. AllowDBNull is the negation of
			// IsKey, and IsReadOnly is true for every column.
			for (int index = 0; index < all.Length; index++)
				schema.Rows.Add(all[index].GetColumnName(), index, all[index].GetColumnSize(), all[index].GetPrecision(), all[index].GetScale(),
					GetFieldType(index), GetDataTypeName(index), all[index].IsKey(), !all[index].IsKey(), true);
			return schema;
		}
	}
}
