// TRUNC: a number truncated to a number of decimals (0 by default).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TruncFunction : ScalarFunction {
		public TruncFunction() : base("TRUNC", 8, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			if (args.Length > 1 && IsNull(args[1])) {
				return null;
			}
			return RoundFunction.RoundNumber(ValueConverter.GetValueAsDouble(args[0], 0), args.Length > 1 ? ValueConverter.GetValueAsInt(args[1], 0) : 0, true);
		}
	}
}
