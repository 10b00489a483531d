// RADIANS: converts degrees to radians.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class RadiansFunction : ScalarFunction {
		public RadiansFunction() : base("RADIANS", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			// Multiplies by pi/180 in double arithmetic, so 180 degrees gives pi and 90 degrees
			// gives about 1.5708.
			return x * Math.PI / 180;
		}
	}
}
