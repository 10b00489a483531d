// MetaInfo: metadata of a result column (name, type code, size and flags).
namespace EvdeFen.Sql {
	/// <summary>
	/// All fields are readonly and set only by the constructor, so an instance never changes after
	/// it is built. The getters below read back part of what it holds.
	/// </summary>
	public class MetaInfo {
		private readonly int ordinal, dataType, columnSize, precision, scale, displaySize;
		private readonly string catalog, schema, table, baseColumnName, columnName, label;
		private readonly bool isKey, isAutoIncrement, isUnique, isNullable, isReadOnly, isHidden, isLong;
		private readonly object defaultValue, description, extra;

		/// <summary>
		/// Arguments are taken by position, and several run together with the same type: five ints
		/// after label, then seven bools. A swapped pair therefore still compiles and silently
		/// stores the wrong value, so match the parameter order exactly.
		/// </summary>
		public MetaInfo(int ordinal, string catalog, string schema, string table, string baseColumnName, string columnName, string label,
			int dataType, int columnSize, int precision, int scale, int displaySize, bool isKey, bool isAutoIncrement, bool isUnique,
			bool isNullable, bool isReadOnly, bool isHidden, bool isLong, object defaultValue, object description, object extra) {
			this.ordinal = ordinal; this.catalog = catalog; this.schema = schema; this.table = table;
			this.baseColumnName = baseColumnName; this.columnName = columnName; this.label = label;
			this.dataType = dataType; this.columnSize = columnSize; this.precision = precision; this.scale = scale; this.displaySize = displaySize;
			this.isKey = isKey; this.isAutoIncrement = isAutoIncrement; this.isUnique = isUnique; this.isNullable = isNullable;
			this.isReadOnly = isReadOnly; this.isHidden = isHidden; this.isLong = isLong;
			this.defaultValue = defaultValue; this.description = description; this.extra = extra;
		}

		public int GetDataType() { return dataType; }
		public string GetColumnName() { return columnName; }
		/// <summary>
		/// This returns the label argument as it was given, with no fallback to the column name
		/// when it is null.
		/// </summary>
		public string GetColumnLabel() { return label; }
		public int GetColumnSize() { return columnSize; }
		public int GetPrecision() { return precision; }
		public int GetScale() { return scale; }
		public bool IsNullable() { return isNullable; }
		public bool IsReadOnly() { return isReadOnly; }
	}
}
