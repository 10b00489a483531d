// POSITION(find IN text): the 1-based position of find in text ignoring case, 0 when absent.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class PositionFunction : ScalarFunction {
		public PositionFunction() : base("POSITION", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			return ValueConverter.GetValueAsString(args[1], "").IndexOf(ValueConverter.GetValueAsString(args[0], ""), StringComparison.OrdinalIgnoreCase) + 1;
		}
	}
}
