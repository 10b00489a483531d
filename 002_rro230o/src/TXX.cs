namespace rro230o {
	using System;
	using System.Globalization;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Converts the DateTime value to a VARCHAR expression.
	/// </summary>
	class TXX : Xm {
		public TXX() : base("DATE_FORMAT", 16, 2, 2) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			string format = M.GetValueAsString(args[1], null);
			if (YW.Lv(format)) {
				return null;
			}
			object value = args[0];
			VW date = null;
			if (value is string) {
				try {
					date = VW.A((string)value);
				} catch (Exception) {
				}
			} else if (value is VW) {
				date = (VW)value;
			}
			if (date == null) {
				return null;
			}
			paU builder = new paU();
			bool afterPercent = false;
			for (int i = 0; i < format.Length; i++) {
				char ch = format[i];
				if ('%' == ch && !afterPercent) {
					afterPercent = true;
					continue;
				}
				if (!afterPercent) {
					builder.Fi(ch);
					continue;
				}
				afterPercent = false;
				switch (ch) {
				case 'a':
					builder.Fi(date.wQ("ddd"));
					break;
				case 'b':
					builder.Fi(date.wQ("MMM"));
					break;
				case 'c':
					builder.Fi(date.o());
					break;
				case 'D':
					throw TmD.N("Function", TmD.J("The format '{0}' in DATE_FORMAT function is not yet supported.", new
						object[] {
						"%D"
					}), new object[0]);
				case 'd':
					builder.Fi(date.wQ("dd"));
					break;
				case 'e':
					builder.Fi(date.E());
					break;
				case 'f':
					builder.Fi(date.SC().ToString("ffffff"));
					break;
				case 'H':
					builder.Fi(date.wQ("HH"));
					break;
				case 'h':
					builder.Fi(date.wQ("hh"));
					break;
				case 'I':
					builder.Fi(date.wQ("hh"));
					break;
				case 'i':
					builder.Fi(date.wQ("mm"));
					break;
				case 'j':
					builder.Fi(string.Format("{0:000}", date.SQ()));
					break;
				case 'k':
					builder.Fi(date.Sk());
					break;
				case 'l':
					builder.Fi(date.SC().ToString("%h"));
					break;
				case 'M':
					throw TmD.N("Function", TmD.J("The format '{0}' in DATE_FORMAT function is not yet supported.", new
						object[] {
						"%M"
					}), new object[0]);
				case 'm':
					builder.Fi(date.wQ("MM"));
					break;
				case 'p':
					if (date.Sk() >= 12) {
						builder.Fi("PM");
					} else {
						builder.Fi("AM");
					}
					break;
				case 'r':
					builder.Fi(date.wQ("hh:mm:ss"));
					if (date.Sk() >= 12) {
						builder.Fi(" PM");
					} else {
						builder.Fi(" AM");
					}
					break;
				case 'S':
					builder.Fi(date.wQ("ss"));
					break;
				case 's':
					builder.Fi(date.wQ("ss"));
					break;
				case 'T':
					builder.Fi(date.wQ("HH:mm:ss"));
					break;
				case 'U':
					builder.Fi(string.Format("{0:00}", date.T() - 1));
					break;
				case 'u':
					builder.Fi(string.Format("{0:00}", DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date.SC(), CalendarWeekRule.FirstFullWeek,
						DayOfWeek.Monday) - 1));
					break;
				case 'V':
					builder.Fi(string.Format("{0:00}", date.T()));
					break;
				case 'v':
					builder.Fi(string.Format("{0:00}", DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date.SC(), CalendarWeekRule.FirstFullWeek,
						DayOfWeek.Monday)));
					break;
				case 'W':
					builder.Fi(date.wQ("dddd"));
					break;
				case 'w':
					builder.Fi(date.g());
					break;
				case 'X':
					// The year of the %V week: that week rule puts January 1st in week 1, so it is the date's year.
					builder.Fi(string.Format("{0:0000}", date.M()));
					break;
				case 'x':
					// The year of the %v week: January days before the first full week belong to the last year's last week.
					builder.Fi(string.Format("{0:0000}", date.M() - (date.o() == 1 && DateTimeFormatInfo.CurrentInfo.Calendar.GetWeekOfYear(date.SC(), CalendarWeekRule.FirstFullWeek,
						DayOfWeek.Monday) > 50 ? 1 : 0)));
					break;
				case 'Y':
					builder.Fi(date.wQ("yyyy"));
					break;
				case 'y':
					builder.Fi(date.wQ("yy"));
					break;
				case '%':
					builder.Fi("%");
					break;
				default:
					builder.Fi(ch);
					break;
				}
			}
			return builder.ToString();
		}
	}
}
