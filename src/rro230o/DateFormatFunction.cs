/*
 * Turns a date, given as a DateTimeValue or as text read by DateTimeValue.Parse, into text by
 * walking the pattern one character at a time: plain characters are copied, and the character
 * after a '%' is a specifier expanded through DateTimeValue's invariant-culture Format and its
 * getters. Week numbers come either from GetWeekOfYear (Sunday weeks, week 1 holding January 1st)
 * or from the current culture's calendar with Monday-first full weeks. A NULL date, a pattern
 * EngineUtil.IsEmpty accepts, unparsable text or another value type gives NULL, while %D and %M
 * raise a not-supported error.
 */
namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Converts the DateTime value to a VARCHAR expression.
	/// </summary>
	class DateFormatFunction : ScalarFunction {
		public DateFormatFunction() : base("DATE_FORMAT", 16, 2, 2) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string format = ValueConverter.GetValueAsString(args[1], null);
			if (EngineUtil.IsEmpty(format)) {
				return null;
			}
			object value = args[0];
			DateTimeValue date = null;
			// Parse errors are swallowed so bad text gives NULL; values that are neither text nor
			// DateTimeValue are not converted and leave date null.
			if (value is string) {
				try {
					date = DateTimeValue.Parse((string)value);
				} catch (Exception) {
				}
			} else if (value is DateTimeValue) {
				date = (DateTimeValue)value;
			}
			if (date == null) {
				return null;
			}
			TextBuilder builder = new TextBuilder();
			// True while a '%' has been read and its specifier has not; '%%' therefore appends one
			// percent sign, and a lone '%' at the end of the pattern appends nothing.
			bool afterPercent = false;
			for (int i = 0; i < format.Length; i++) {
				char ch = format[i];
				if ('%' == ch && !afterPercent) {
					afterPercent = true;
					continue;
				}
				if (!afterPercent) {
					builder.Append(ch);
					continue;
				}
				afterPercent = false;
				switch (ch) {
				case 'a':
					builder.Append(date.Format("ddd"));
					break;
				case 'b':
					builder.Append(date.Format("MMM"));
					break;
				case 'c':
					// Appends the month number without padding (March gives 3), unlike %m, which
					// gives 03.
					builder.Append(date.GetMonth());
					break;
				case 'D':
					throw FunctionErrors.Create("Function", FunctionErrors.Format("The format '{0}' in DATE_FORMAT function is not yet supported.", new
						object[] {
						"%D"
					}), new object[0]);
				case 'd':
					builder.Append(date.Format("dd"));
					break;
				case 'e':
					builder.Append(date.GetDay());
					break;
				case 'f':
					builder.Append(date.ToDateTime().ToString("ffffff"));
					break;
				case 'H':
					builder.Append(date.Format("HH"));
					break;
				case 'h':
					builder.Append(date.Format("hh"));
					break;
				case 'I':
					builder.Append(date.Format("hh"));
					break;
				case 'i':
					builder.Append(date.Format("mm"));
					break;
				case 'j':
					// Pads the day of the year to three digits, e.g. 5 gives 005.
					builder.Append(string.Format("{0:000}", date.GetDayOfYear()));
					break;
				case 'k':
					builder.Append(date.GetHour());
					break;
				case 'l':
					// The '%' turns the single letter h into the custom 12-hour specifier without
					// padding, so 14:00 gives 2 instead of 02.
					builder.Append(date.ToDateTime().ToString("%h"));
					break;
				case 'M':
					throw FunctionErrors.Create("Function", FunctionErrors.Format("The format '{0}' in DATE_FORMAT function is not yet supported.", new
						object[] {
						"%M"
					}), new object[0]);
				case 'm':
					builder.Append(date.Format("MM"));
					break;
				case 'p':
					if (date.GetHour() >= 12) {
						builder.Append("PM");
					} else {
						builder.Append("AM");
					}
					break;
				case 'r':
					builder.Append(date.Format("hh:mm:ss"));
					if (date.GetHour() >= 12) {
						builder.Append(" PM");
					} else {
						builder.Append(" AM");
					}
					break;
				case 'S':
					builder.Append(date.Format("ss"));
					break;
				case 's':
					builder.Append(date.Format("ss"));
					break;
				case 'T':
					builder.Append(date.Format("HH:mm:ss"));
					break;
				case 'U':
					// GetWeekOfYear puts January 1st in week 1, so subtracting one numbers the
					// first partial week 00.
					builder.Append(string.Format("{0:00}", date.GetWeekOfYear() - 1));
					break;
				case 'u':
					builder.Append(string.Format("{0:00}", DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date.ToDateTime(), CalendarWeekRule.FirstFullWeek,
						DayOfWeek.Monday) - 1));
					break;
				case 'V':
					builder.Append(string.Format("{0:00}", date.GetWeekOfYear()));
					break;
				case 'v':
					builder.Append(string.Format("{0:00}", DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date.ToDateTime(), CalendarWeekRule.FirstFullWeek,
						DayOfWeek.Monday)));
					break;
				case 'W':
					builder.Append(date.Format("dddd"));
					break;
				case 'w':
					builder.Append(date.GetDayOfWeek());
					break;
				case 'X':
					// The year of the %V week: that week rule puts January 1st in week 1, so it is the date's year.
					builder.Append(string.Format("{0:0000}", date.GetYear()));
					break;
				case 'x':
					// The year of the %v week: January days before the first full week belong to the last year's last week.
					builder.Append(string.Format("{0:0000}", date.GetYear() - (date.GetMonth() == 1 && DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date.ToDateTime(), CalendarWeekRule.FirstFullWeek,
						DayOfWeek.Monday) > 50 ? 1 : 0)));
					break;
				case 'Y':
					builder.Append(date.Format("yyyy"));
					break;
				case 'y':
					builder.Append(date.Format("yy"));
					break;
				case '%':
					builder.Append("%");
					break;
				default:
					// An unknown specifier emits its letter without the '%', so "%q" gives "q".
					builder.Append(ch);
					break;
				}
			}
			return builder.ToString();
		}
	}
}
