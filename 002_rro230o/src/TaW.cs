// LOG: the natural logarithm of a number, or its logarithm to the base given as second argument.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaW : Xm {
		public TaW() : base("LOG", 8, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double x = M.GetValueAsDouble(args[0], 0);
			if (args.Length > 1 && q(args[1])) {
				return null;
			}
			double result = x <= 0 ? double.NaN : args.Length > 1 ? Math.Log(x, M.GetValueAsDouble(args[1], 0)) : Math.Log(x);
			return double.IsNaN(result) || double.IsInfinity(result) ? null : (object)result;
		}
	}
}
