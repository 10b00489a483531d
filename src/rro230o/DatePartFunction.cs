// DATEPART(datepart, date): one part of a date as a number (year, quarter, month, dayofyear, day, week, weekday, hour, minute, second, millisecond, microsecond, nanosecond, iso_week).
namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;

	class DatePartFunction : ScalarFunction {
		/// <summary>
		/// Maps every alias of a part, full name or abbreviation, to its group's position in names;
		/// yy, yyyy and year all map to 0.
		/// </summary>
		private static OrderedMap parts;
		static DatePartFunction() {
			parts = new OrderedMap();
			string[] names = { "year yy yyyy", "quarter qq q", "month mm m", "dayofyear dy y", "day dd d", "week wk ww", "weekday dw w", "hour hh",
				"minute mi n", "second ss s", "millisecond ms", "microsecond mcs", "nanosecond ns", "iso_week isowk isoww" };
			for (int i = 0; i < names.Length; i++) {
				foreach (string name in names[i].Split(' ')) {
					parts.Put(name, i);
				}
			}
		}

		// The number of a date part name: 0 year, 1 quarter, 2 month, 3 dayofyear, 4 day, 5 week, 6 weekday, 7 hour, 8 minute, 9 second,
		// 10 millisecond, 11 microsecond, 12 nanosecond, 13 iso_week.
		internal static int ParseDatePart(object name) {
			// Spaces and surrounding quotes are dropped, so a quoted 'mm' still finds month, 2.
			string text = ValueConverter.GetValueAsString(name, "").Trim().Trim('\'', '"');
			if (!parts.ContainsKey(text)) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("Invalid date part '{0}'.", new object[] { text }), new object[0]);
			}
			return (int)parts.Get(text);
		}

		internal static int GetDatePart(DateTimeValue date, int part) {
			DateTime t = date.ToDateTime();
			switch (part) {
			case 0: return t.Year;
			// Quarter by integer division: May gives (5 + 2) / 3 = 2.
			case 1: return (t.Month + 2) / 3;
			case 2: return t.Month;
			case 3: return t.DayOfYear;
			case 4: return t.Day;
			case 5: return date.GetWeekOfYear();
			case 6: return date.GetDayOfWeek() + 1;
			case 7: return t.Hour;
			case 8: return t.Minute;
			case 9: return t.Second;
			case 10: return t.Millisecond;
			// A tick is 100 ns, so 12345 ticks into the second give 1234 microseconds.
			case 11: return (int)(t.Ticks % TimeSpan.TicksPerSecond / 10);
			// At most 9999999 ticks times 100, which stays within int.
			case 12: return (int)(t.Ticks % TimeSpan.TicksPerSecond * 100);
			default:
				// Monday to Wednesday move three days ahead, to Thursday to Saturday of the same
				// week, where the four-day rule gives the ISO week number.
				if (t.DayOfWeek >= DayOfWeek.Monday && t.DayOfWeek <= DayOfWeek.Wednesday) {
					t = t.AddDays(3);
				}
				return CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(t, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
			}
		}

		public DatePartFunction() : base("DATEPART", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			// A null date gives null before the part name is checked, so a bad name then raises no
			// error.
			if (IsNull(args[1])) {
				return null;
			}
			int part = ParseDatePart(args[0]);
			return GetDatePart(ValueConverter.GetValueAsRSBDateTime(args[1], new DateTimeValue()), part);
		}
	}
}
