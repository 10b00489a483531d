// GETDATE: the current local date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class GetDateFunction : ScalarFunction {
		public GetDateFunction() : base("GETDATE", 6, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			return new DateTimeValue();
		}
	}
}
