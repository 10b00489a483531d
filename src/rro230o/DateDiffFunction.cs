// DATEDIFF(datepart, start, end): the number of date-part boundaries crossed from start to end.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class DateDiffFunction : ScalarFunction {
		public DateDiffFunction() : base("DATEDIFF", 11, 3, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[1]) || IsNull(args[2])) {
				return null;
			}
			int part = DatePartFunction.ParseDatePart(args[0]);
			DateTime a = ValueConverter.GetValueAsRSBDateTime(args[1], new DateTimeValue()).ToDateTime();
			DateTime b = ValueConverter.GetValueAsRSBDateTime(args[2], new DateTimeValue()).ToDateTime();
			// Kept as a long so the range check below can catch counts that do not fit an int,
			// such as seconds spanning more than about 68 years.
			long result;
			switch (part) {
			case 0: result = b.Year - a.Year; break;
			// Each date becomes a quarter index, year * 4 + (month - 1) / 3: from 2023-11 to
			// 2024-02 gives (8096 + 0) - (8092 + 3) = 1.
			case 1: result = b.Year * 4 + (b.Month - 1) / 3 - (a.Year * 4 + (a.Month - 1) / 3); break;
			case 2: result = b.Year * 12 + b.Month - (a.Year * 12 + a.Month); break;
			// Each date is moved back to its Sunday (DayOfWeek 0), so a Saturday and the next day
			// are one week apart; the next case does the same with Monday through (DayOfWeek + 6)
			// % 7.
			case 5: result = (b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).Days / 7; break;
			case 13: result = (b.Date.AddDays(-((int)b.DayOfWeek + 6) % 7) - a.Date.AddDays(-((int)a.DayOfWeek + 6) % 7)).Days / 7; break;
			// Each tick count is truncated before subtracting, so boundaries are counted: 10:59 to
			// 11:00 gives one hour.
			case 7: result = b.Ticks / TimeSpan.TicksPerHour - a.Ticks / TimeSpan.TicksPerHour; break;
			case 8: result = b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute; break;
			case 9: result = b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond; break;
			case 10: result = b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond; break;
			case 11: result = b.Ticks / 10 - a.Ticks / 10; break;
			case 12: result = (b.Ticks - a.Ticks) * 100; break;
			default: result = (b.Date - a.Date).Days; break;
			}
			if (result < int.MinValue || result > int.MaxValue) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("The DATEDIFF function resulted in an overflow.", new object[0]), new object[0]);
			}
			return (int)result;
		}
	}
}
