// COT: the cotangent of an angle in radians; NULL where it is undefined.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXV : Xm {
		public TXV() : base("COT", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			double result = 1 / Math.Tan(x);
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
