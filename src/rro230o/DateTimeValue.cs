// DateTimeValue: the engine's mutable date-time value, with parsing of common date formats (RFC-822, ISO 8601, ...).
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace rro230o {
	class DateTimeValue {
		private static readonly string[] formats = {
			"ddd, d MMM yyyy HH:mm", "ddd, d MMM yyyy HH:mm:ss", "d MMM yyyy HH:mm:ss",
			"ddd, d MMM yyyy", "d MMM yyyy",
			"yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm",
			"yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd",
			"MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy h:mm:ss tt", "MM/dd/yyyy", "HH:mm:ss", "HH:mm"
		};
		private static readonly Regex zone = new Regex(@"(?:(?<=\s)(?<n>UT|GMT|UTC|Z|EST|EDT|CST|CDT|MST|MDT|PST|PDT)|(?<=\d)(?<n>Z)|(?:(?<=\s)|(?<=:\d\d(?:\.\d+)?))(?:GMT|UTC|UT)?(?<s>[+-])(?<h>\d\d):?(?<m>\d\d))\s*$");
		private static readonly string[] zoneNames = { "UT", "GMT", "UTC", "Z", "EST", "EDT", "CST", "CDT", "MST", "MDT", "PST", "PDT" };
		private static readonly int[] zoneHours = { 0, 0, 0, 0, -5, -4, -6, -5, -7, -6, -8, -7 };

		private DateTime value;

		public DateTimeValue() : this(DateTime.Now) { }
		public DateTimeValue(long milliseconds) : this(DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime) { }
		public DateTimeValue(int year, int month, int day) : this(new DateTime(year, month, day)) { }
		public DateTimeValue(int year, int month, int day, int hour, int minute, int second) : this(new DateTime(year, month, day, hour, minute, second)) { }
		public DateTimeValue(DateTime value) { this.value = value; }

		// Parses a date text; a zone or offset in the text is converted to local time.
		public static DateTimeValue Parse(string text) {
			if (text == null) throw new FormatException("No date given.");
			DateTime date;
			TimeSpan? offset;
			return TryParse(text, out date, out offset) ? ToLocal(date, offset) : Fail(text);
		}

		// Reads a date text: its clock time, and the zone or offset the text names, if any.
		internal static bool TryParse(string text, out DateTime date, out TimeSpan? offset) {
			string clockText = SplitZone(text, out offset);
			return DateTime.TryParseExact(clockText, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out date)
				|| DateTime.TryParse(clockText, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
		}

		// Parses a text with a .NET pattern that may end in a zone (Z or zzz); null when it does not match.
		public static DateTimeValue ParseExact(string text, string pattern) {
			string netPattern = pattern.Trim();
			TimeSpan? offset = null;
			string trimmed = text.Trim();
			if (netPattern.EndsWith("Z") || netPattern.EndsWith("zzz")) {
				netPattern = netPattern.TrimEnd('Z', 'z').TrimEnd();
				trimmed = SplitZone(trimmed, out offset);
			}
			DateTime date;
			return DateTime.TryParseExact(trimmed, netPattern, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) ? ToLocal(date, offset) : null;
		}

		// A Java date pattern (EEE, dd MMM yyyy HH:mm:ss Z) as a .NET one.
		public static string FromJavaPattern(string pattern) {
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			bool quoted = false;
			for (int i = 0; i < pattern.Length; i++) {
				char c = pattern[i];
				int run = 1;
				while (!quoted && i + run < pattern.Length && pattern[i + run] == c) run++;
				if (c == '\'') quoted = !quoted;
				if (quoted || c == '\'') {
					sb.Append(c);
					continue;
				}
				i += run - 1;
				if (c == 'E') sb.Append(run >= 4 ? "dddd" : "ddd");
				else if (c == 'a') sb.Append("tt");
				else if (c == 'S') sb.Append('f', Math.Min(run, 7));
				else if (c == 'X') sb.Append('Z');
				else sb.Append(c, run);
			}
			return sb.ToString();
		}

		// Splits a trailing zone name or offset off a date text.
		private static string SplitZone(string text, out TimeSpan? offset) {
			string trimmed = text.Trim();
			offset = null;
			Match match = zone.Match(trimmed);
			if (!match.Success || match.Index == 0) return trimmed;
			if (match.Groups["n"].Success) offset = TimeSpan.FromHours(zoneHours[Array.IndexOf(zoneNames, match.Groups["n"].Value)]);
			else offset = TimeSpan.FromMinutes((match.Groups["s"].Value == "-" ? -1 : 1) * (int.Parse(match.Groups["h"].Value) * 60 + int.Parse(match.Groups["m"].Value)));
			return trimmed.Substring(0, match.Index).Trim();
		}

		private static DateTimeValue ToLocal(DateTime date, TimeSpan? offset) {
			date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
			return new DateTimeValue(offset.HasValue ? new DateTimeOffset(date, offset.Value).LocalDateTime : date);
		}

		private static DateTimeValue Fail(string text) { throw new FormatException("'" + text + "' is not a valid date."); }

		public int GetYear() { return value.Year; }
		public int GetMonth() { return value.Month; }
		public int GetDay() { return value.Day; }
		public int GetHour() { return value.Hour; }
		public int GetMinute() { return value.Minute; }
		public int GetSecond() { return value.Second; }
		// Day of week, 0 = Sunday.
		public int GetDayOfWeek() { return (int)value.DayOfWeek; }
		public int GetDayOfYear() { return value.DayOfYear; }
		// Week of the year, weeks starting on Sunday, week 1 holding January 1st.
		public int GetWeekOfYear() { return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(value, CalendarWeekRule.FirstDay, DayOfWeek.Sunday); }
		public DateTime ToDateTime() { return value; }
		public string Format(string format) { return value.ToString(format, CultureInfo.InvariantCulture); }
		public void AddDays(int days) { value = value.AddDays(days); }
		public void AddMonths(int months) { value = value.AddMonths(months); }

		public override string ToString() { return Format(value.Millisecond != 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss"); }
	}
}
