// ValueConverter: value conversions used by the SQL functions (text, numbers and DateTimeValue dates).
using System;
using System.Globalization;

namespace rro230o {
	static class ValueConverter {
		public static string GetValueAsString(object value, string defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			if (value is string) return (string)value;
			if (value is DateTime) return new DateTimeValue((DateTime)value).ToString();
			if (value is bool) return (bool)value ? "true" : "false";
			// The "R" format with the invariant culture gives text that parses back to the same
			// value, with '.' as the decimal separator.
			if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
			if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
			// Bytes become uppercase hex digits with no separators; for example, bytes 0x0A and
			// 0xFF give "0AFF".
			if (value is byte[]) return BitConverter.ToString((byte[])value).Replace("-", "");
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public static int GetValueAsInt(object value, int defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			if (value is int) return (int)value;
			string text = value as string;
			int number;
			// Text that is not a plain integer goes through the double path and is truncated
			// toward zero: "3.9" gives 3 and "-2.5" gives -2. Blank text gives the default. A
			// value outside the int range throws OverflowException from the checked cast.
			if (text != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
			return checked((int)Math.Truncate(GetValueAsDouble(value, defaultValue)));
		}

		public static float GetValueAsFloat(object value, float defaultValue) { return (float)GetValueAsDouble(value, defaultValue); }

		public static double GetValueAsDouble(object value, double defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			// Booleans count as 1 or 0.
			if (value is bool) return (bool)value ? 1 : 0;
			if (value is string) {
				string text = ((string)value).Trim();
				// Blank text gives the default. Other text is parsed with the invariant culture
				// and throws FormatException when it is not a number.
				return text.Length == 0 ? defaultValue : double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			return Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		// A date from a DateTimeValue, DateTime, date text or a count of milliseconds since 1970; the default for null or empty text.
		public static DateTimeValue GetValueAsRSBDateTime(object value, DateTimeValue defaultValue) {
			if (value == null || value is DBNull) return defaultValue;
			if (value is DateTimeValue) return new DateTimeValue(((DateTimeValue)value).ToDateTime());
			if (value is DateTime) return new DateTimeValue((DateTime)value);
			// An offset value is converted to local time, so its own offset is not kept.
			if (value is DateTimeOffset) return new DateTimeValue(((DateTimeOffset)value).LocalDateTime);
			if (value is string) return ((string)value).Trim().Length == 0 ? defaultValue : DateTimeValue.Parse((string)value);
			if (value is long || value is int) return new DateTimeValue(Convert.ToInt64(value));
			throw new FormatException("'" + value + "' is not a valid date.");
		}
	}
}
