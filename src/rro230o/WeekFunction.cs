// WEEK: the week of the year (weeks start on Sunday, week 1 holds January 1st).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class WeekFunction : ScalarFunction {
		public WeekFunction() : base("WEEK", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return date.GetWeekOfYear();
		}
	}
}
