// CONTAINS: 1 when the first text contains the second ignoring case, else 0.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class ContainsFunction : ScalarFunction {
		public ContainsFunction() : base("CONTAINS", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return 0;
			}
			return ValueConverter.GetValueAsString(args[0], "").IndexOf(ValueConverter.GetValueAsString(args[1], ""), StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
		}
	}
}
