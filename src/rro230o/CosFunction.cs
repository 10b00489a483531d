// COS: the cosine of an angle in radians.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CosFunction : ScalarFunction {
		public CosFunction() : base("COS", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			return Math.Cos(x);
		}
	}
}
