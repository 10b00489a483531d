// ATN2: the angle (radians) of the point (x, y); arguments are y, x.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Atn2Function : ScalarFunction {
		public Atn2Function() : base("ATN2", 8, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			return Math.Atan2(ValueConverter.GetValueAsDouble(args[0], 0), ValueConverter.GetValueAsDouble(args[1], 0));
		}
	}
}
