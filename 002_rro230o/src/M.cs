// M: value conversions used by the SQL functions (text, numbers and VW dates).
using System;
using System.Globalization;

namespace rro230o {
	static class M {
		public static string GetValueAsString(object value, string defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			if (value is string) return (string)value;
			if (value is DateTime) return new VW((DateTime)value).ToString();
			if (value is bool) return (bool)value ? "true" : "false";
			if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
			if (value is byte[]) return BitConverter.ToString((byte[])value).Replace("-", "");
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static int GetValueAsInt(object value, int defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			if (value is int) return (int)value;
			string s = value as string;
			int i;
			if (s != null && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
			return checked((int)Math.Truncate(GetValueAsDouble(value, defaultValue)));
		}

		public static float GetValueAsFloat(object value, float defaultValue) { return (float)GetValueAsDouble(value, defaultValue); }

		public static double GetValueAsDouble(object value, double defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			if (value is bool) return (bool)value ? 1 : 0;
			if (value is string) {
				string s = ((string)value).Trim();
				return s.Length == 0 ? defaultValue : double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		// A date from a VW, DateTime, date text or a count of milliseconds since 1970; the default for null or empty text.
		public static VW GetValueAsRSBDateTime(object value, VW defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			if (value is VW) return new VW(((VW)value).SC());
			if (value is DateTime) return new VW((DateTime)value);
			if (value is DateTimeOffset) return new VW(((DateTimeOffset)value).LocalDateTime);
			if (value is string) return ((string)value).Trim().Length == 0 ? defaultValue : VW.A((string)value);
			if (value is long || value is int) return new VW(Convert.ToInt64(value));
			throw new FormatException("'" + value + "' is not a valid date.");
		}
	}
}
