// CURRENT_DATE: the current date (midnight).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CurrentDateFunction : ScalarFunction {
		public CurrentDateFunction() : base("CURRENT_DATE", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			// DateTime.Today is the local date with its time set to midnight; no argument is read.
			return new DateTimeValue(DateTime.Today);
		}
	}
}
