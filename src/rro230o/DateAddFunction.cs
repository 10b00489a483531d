// DATEADD(datepart, number, date): a date with a number of date parts added.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class DateAddFunction : ScalarFunction {
		public DateAddFunction() : base("DATEADD", 6, 3, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			// A NULL number or date gives NULL; the date part is parsed only when both are
			// present.
			if (IsNull(args[1]) || IsNull(args[2])) {
				return null;
			}
			int part = DatePartFunction.ParseDatePart(args[0]);
			int number = ValueConverter.GetValueAsInt(args[1], 0);
			DateTime t = ValueConverter.GetValueAsRSBDateTime(args[2], new DateTimeValue()).ToDateTime();
			try {
				// Case 1 adds three months per unit, cases 5 and 13 add seven days, case 11 adds
				// ten ticks (one microsecond), case 12 adds one tick per 100 units with integer
				// division (250 adds 2 ticks, 99 adds none), and any other part adds days.
				switch (part) {
				case 0: return new DateTimeValue(t.AddYears(number));
				case 1: return new DateTimeValue(t.AddMonths(number * 3));
				case 2: return new DateTimeValue(t.AddMonths(number));
				case 5:
				case 13: return new DateTimeValue(t.AddDays(number * 7.0));
				case 7: return new DateTimeValue(t.AddHours(number));
				case 8: return new DateTimeValue(t.AddMinutes(number));
				case 9: return new DateTimeValue(t.AddSeconds(number));
				case 10: return new DateTimeValue(t.AddMilliseconds(number));
				case 11: return new DateTimeValue(t.AddTicks(number * 10L));
				case 12: return new DateTimeValue(t.AddTicks(number / 100));
				default: return new DateTimeValue(t.AddDays(number));
				}
			} catch (ArgumentOutOfRangeException) {
				// DateTime's Add methods throw ArgumentOutOfRangeException when the result leaves
				// the DateTime range, e.g. one year after 9999-12-31.
				throw FunctionErrors.Create("Function", FunctionErrors.Format("Adding a value to a date caused an overflow.", new object[0]), new object[0]);
			}
		}
	}
}
