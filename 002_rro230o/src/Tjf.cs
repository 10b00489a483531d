// UPPER: text in upper case.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tjf : Xm {
		public Tjf() : base("UPPER", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return M.GetValueAsString(args[0], "").ToUpperInvariant();
		}
	}
}
