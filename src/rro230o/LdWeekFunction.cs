// LDWEEK: the last day (Saturday) of the week of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LdWeekFunction : ScalarFunction {
		public LdWeekFunction() : base("LDWEEK", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());

			// Rebuilds the date from year, month and day only, so any time of day is dropped and
			// AddDays below changes this new value, not the converted one.
			DateTimeValue last = new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay());
			// Moves forward by 6 minus the weekday number, so a day numbered 3 moves 3 days to the
			// day numbered 6.
			last.AddDays(6 - last.GetDayOfWeek());
			return last;
		}
	}
}
