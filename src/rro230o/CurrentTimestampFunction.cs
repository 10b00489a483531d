// CURRENT_TIMESTAMP: the current local date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CurrentTimestampFunction : ScalarFunction {
		public CurrentTimestampFunction() : base("CURRENT_TIMESTAMP", 6, 0, 0) { }

		/// <summary>
		/// Takes no arguments and reads the clock anew on every call, so evaluations within one
		/// statement can differ.
		/// </summary>
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			return new DateTimeValue();
		}
	}
}
