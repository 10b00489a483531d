// GETUTCDATE: the current UTC date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class GetUtcDateFunction : ScalarFunction {
		public GetUtcDateFunction() : base("GETUTCDATE", 6, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			return new DateTimeValue(DateTime.UtcNow);
		}
	}
}
