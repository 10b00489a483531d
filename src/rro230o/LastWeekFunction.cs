// LAST_WEEK: the first day (Sunday) of the previous week.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LastWeekFunction : ScalarFunction {
		public LastWeekFunction() : base("LAST_WEEK", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			DateTimeValue date = new DateTimeValue(DateTime.Today);
			date.AddDays(-date.GetDayOfWeek() - 7);
			return date;
		}
	}
}
