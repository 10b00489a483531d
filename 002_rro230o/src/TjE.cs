// TRUNC: a number truncated to a number of decimals (0 by default).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjE : Xm {
		public TjE() : base("TRUNC", 8, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			if (args.Length > 1 && q(args[1])) {
				return null;
			}
			return TiD.R(M.GetValueAsDouble(args[0], 0), args.Length > 1 ? M.GetValueAsInt(args[1], 0) : 0, true);
		}
	}
}
