// SPACE: a text of n spaces; NULL for a negative n.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SpaceFunction : ScalarFunction {
		public SpaceFunction() : base("SPACE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			int count = ValueConverter.GetValueAsInt(args[0], 0);
			return count < 0 ? null : new string(' ', count);
		}
	}
}
