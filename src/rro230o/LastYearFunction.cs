// LAST_YEAR: the first day of the previous year.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LastYearFunction : ScalarFunction {
		public LastYearFunction() : base("LAST_YEAR", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			return new DateTimeValue(DateTime.Today.Year - 1, 1, 1);
		}
	}
}
