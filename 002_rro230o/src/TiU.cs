// POWER: a number raised to a power; NULL when the result is not a real number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TiU : Xm {
		public TiU() : base("POWER", 8, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			double result = Math.Pow(M.GetValueAsDouble(args[0], 0), M.GetValueAsDouble(args[1], 0));
			return double.IsNaN(result) ? null : (object)result;
		}
	}
}
