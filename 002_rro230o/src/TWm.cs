// ACOS: the arc cosine (radians) of a number; NULL outside -1..1.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TWm : Xm {
		public TWm() : base("ACOS", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			double result = Math.Acos(x);
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
