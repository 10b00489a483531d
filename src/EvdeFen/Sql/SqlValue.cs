// SQL literal values: SqlValueType, SqlValue and SqlUtilities (.NET value to SqlValue).
using System;
using System.Globalization;

namespace EvdeFen.Sql {
	public enum SqlValueType { NULL, STRING, NUMBER, BOOLEAN, DATETIME, PARAMETER }

	public class SqlValue {
		private readonly SqlValueType type;
		private readonly string value;

		public SqlValue(SqlValueType type, string value) {
			this.type = type;
			// A NULL value drops any text passed in, so GetValueAsString then returns its default
			// and ToString returns NULL.
			this.value = type == SqlValueType.NULL ? null : value;
		}

		public SqlValueType GetValueType() { return type; }
		public bool IsNull() { return type == SqlValueType.NULL; }
		public string GetValueAsString(string defaultValue) { return value ?? defaultValue; }

		// Typed value: long for an integral NUMBER, double otherwise; the name text for a PARAMETER.
		public object GetOriginalValue() {
			switch (type) {
				case SqlValueType.NULL: return null;
				case SqlValueType.NUMBER:
					long l;
					// Integral text such as -42 parses as long. Text like 3.5 or 1E3 fails this
					// parse because no decimal point or exponent is allowed, and so does an
					// integer beyond the long range such as 9223372036854775808; all of these fall
					// through to double.
					if (long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l)) return l;
					return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
				// Accepts 1, 0, true and false in any case, with surrounding white space allowed.
				// Anything else throws FormatException.
				case SqlValueType.BOOLEAN: return ParseBool(value);
				// RoundtripKind keeps the kind written by FormatDate's trailing K: Z reads back as
				// Utc, and text with no suffix reads back as Unspecified.
				case SqlValueType.DATETIME: return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
				// STRING and PARAMETER both return the stored text.
				default: return value;
			}
		}

		public int GetDataType() {
			switch (type) {
				case SqlValueType.STRING: return 16;
				case SqlValueType.BOOLEAN: return 2;
				case SqlValueType.DATETIME: return 6;
				// A NUMBER that fits in a 32-bit int, such as 100, gives 11. A long outside that
				// range, such as 3000000000, gives 12. A non-integral value such as 2.5 gives 8.
				case SqlValueType.NUMBER:
					object o = GetOriginalValue();
					if (o is long) return (long)o >= int.MinValue && (long)o <= int.MaxValue ? 11 : 12;
					return 8;
				default: return 0;
			}
		}

		internal static bool ParseBool(string s) {
			// Null is treated as empty text, which matches neither set and so ends in the
			// FormatException.
			string t = (s ?? "").Trim();
			if (t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
			if (t == "0" || t.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
			throw new FormatException("'" + s + "' is not a boolean value.");
		}

		public override string ToString() { return value ?? "NULL"; }
	}

	public static class SqlUtilities {
		public static SqlValue GetSqlValueFromObject(object o) {
			// DBNull from data readers maps to the same NULL value as a null reference.
			if (o == null || o is DBNull) return new SqlValue(SqlValueType.NULL, null);
			// An existing SqlValue is returned as it is, not copied.
			if (o is SqlValue) return (SqlValue)o;
			if (o is bool) return new SqlValue(SqlValueType.BOOLEAN, (bool)o ? "true" : "false");
			if (o is DateTime) return new SqlValue(SqlValueType.DATETIME, FormatDate((DateTime)o));
			// Only .DateTime is kept, and it has Unspecified kind, so the offset is dropped and
			// FormatDate writes no suffix.
			if (o is DateTimeOffset) return new SqlValue(SqlValueType.DATETIME, FormatDate(((DateTimeOffset)o).DateTime));
			if (o is double) return NumberValue((double)o);
			// R gives the shortest text that reads back to the same float. No .0 is appended here,
			// so a whole float such as 3 reads back through GetOriginalValue as a long.
			if (o is float) return new SqlValue(SqlValueType.NUMBER, ((float)o).ToString("R", CultureInfo.InvariantCulture));
			if (o is decimal || o is sbyte || o is byte || o is short || o is ushort || o is int || o is uint || o is long || o is ulong)
				return new SqlValue(SqlValueType.NUMBER, Convert.ToString(o, CultureInfo.InvariantCulture));
			// Any other type, char and Guid included, becomes a STRING holding its
			// invariant-culture text.
			return new SqlValue(SqlValueType.STRING, Convert.ToString(o, CultureInfo.InvariantCulture));
		}

		internal static SqlValue NumberValue(long l) { return new SqlValue(SqlValueType.NUMBER, l.ToString(CultureInfo.InvariantCulture)); }

		// A double keeps a fraction or exponent in its text so that it reads back as a double.
		internal static SqlValue NumberValue(double d) {
			string s = d.ToString("R", CultureInfo.InvariantCulture);
			if (s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0) s += ".0";
			return new SqlValue(SqlValueType.NUMBER, s);
		}

		/// <summary>
		/// The F digits drop trailing zeros, so 12:00:00.5000000 prints as 12:00:00.5 and a whole
		/// second prints with no dot at all. K appends Z, an offset or nothing, depending on the
		/// DateTime kind.
		/// </summary>
		internal static string FormatDate(DateTime d) { return d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture); }
	}
}
