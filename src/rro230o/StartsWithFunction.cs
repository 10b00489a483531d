// STARTSWITH: 1 when the first text starts with the second ignoring case, else 0.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class StartsWithFunction : ScalarFunction {
		public StartsWithFunction() : base("STARTSWITH", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return 0;
			}
			return ValueConverter.GetValueAsString(args[0], "").StartsWith(ValueConverter.GetValueAsString(args[1], ""), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
		}
	}
}
