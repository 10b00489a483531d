// LAST_MONTH: the first day of the previous month.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LastMonthFunction : ScalarFunction {
		public LastMonthFunction() : base("LAST_MONTH", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			DateTimeValue date = new DateTimeValue(DateTime.Today.Year, DateTime.Today.Month, 1);
			date.AddMonths(-1);
			return date;
		}
	}
}
