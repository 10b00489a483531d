// VW: the engine's mutable date-time value, with parsing of common date formats (RFC-822, ISO 8601, ...).
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace rro230o {
	class VW {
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

		public VW() : this(DateTime.Now) { }
		public VW(long milliseconds) : this(DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime) { }
		public VW(int year, int month, int day) : this(new DateTime(year, month, day)) { }
		public VW(int year, int month, int day, int hour, int minute, int second) : this(new DateTime(year, month, day, hour, minute, second)) { }
		public VW(DateTime value) { this.value = value; }

		// Parses a date text; a zone or offset in the text is converted to local time.
		public static VW A(string text) {
			if (text == null) throw new FormatException("No date given.");
			DateTime d;
			TimeSpan? offset;
			return P(text, out d, out offset) ? L(d, offset) : Fail(text);
		}

		// Reads a date text: its clock time, and the zone or offset the text names, if any.
		internal static bool P(string text, out DateTime d, out TimeSpan? offset) {
			string s = Z(text, out offset);
			return DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out d)
				|| DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d);
		}

		// Parses a text with a .NET pattern that may end in a zone (Z or zzz); null when it does not match.
		public static VW A(string text, string pattern) {
			string p = pattern.Trim();
			TimeSpan? offset = null;
			string s = text.Trim();
			if (p.EndsWith("Z") || p.EndsWith("zzz")) {
				p = p.TrimEnd('Z', 'z').TrimEnd();
				s = Z(s, out offset);
			}
			DateTime d;
			return DateTime.TryParseExact(s, p, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d) ? L(d, offset) : null;
		}

		// A Java date pattern (EEE, dd MMM yyyy HH:mm:ss Z) as a .NET one.
		public static string J(string pattern) {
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
		private static string Z(string text, out TimeSpan? offset) {
			string s = text.Trim();
			offset = null;
			Match m = zone.Match(s);
			if (!m.Success || m.Index == 0) return s;
			if (m.Groups["n"].Success) offset = TimeSpan.FromHours(zoneHours[Array.IndexOf(zoneNames, m.Groups["n"].Value)]);
			else offset = TimeSpan.FromMinutes((m.Groups["s"].Value == "-" ? -1 : 1) * (int.Parse(m.Groups["h"].Value) * 60 + int.Parse(m.Groups["m"].Value)));
			return s.Substring(0, m.Index).Trim();
		}

		private static VW L(DateTime d, TimeSpan? offset) {
			d = DateTime.SpecifyKind(d, DateTimeKind.Unspecified);
			return new VW(offset.HasValue ? new DateTimeOffset(d, offset.Value).LocalDateTime : d);
		}

		private static VW Fail(string text) { throw new FormatException("'" + text + "' is not a valid date."); }

		public int M() { return value.Year; }
		public int o() { return value.Month; }
		public int E() { return value.Day; }
		public int Sk() { return value.Hour; }
		public int Sy() { return value.Minute; }
		public int Sl() { return value.Second; }
		// Day of week, 0 = Sunday.
		public int g() { return (int)value.DayOfWeek; }
		public int SQ() { return value.DayOfYear; }
		// Week of the year, weeks starting on Sunday, week 1 holding January 1st.
		public int T() { return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(value, CalendarWeekRule.FirstDay, DayOfWeek.Sunday); }
		public DateTime SC() { return value; }
		public string wQ(string format) { return value.ToString(format, CultureInfo.InvariantCulture); }
		public void k(int days) { value = value.AddDays(days); }
		public void G(int months) { value = value.AddMonths(months); }

		public override string ToString() { return wQ(value.Millisecond != 0 ? "yyyy-MM-dd HH:mm:ss.fff" : "yyyy-MM-dd HH:mm:ss"); }
	}
}
