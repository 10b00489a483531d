// ATAN2: the angle (radians) of the point (x, y); arguments are y, x.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Atan2Function : ScalarFunction {
		public Atan2Function() : base("ATAN2", 8, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			return Math.Atan2(ValueConverter.GetValueAsDouble(args[0], 0), ValueConverter.GetValueAsDouble(args[1], 0));
		}
	}
}
