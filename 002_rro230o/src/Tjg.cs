// TOSTRING: a value as text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tjg : Xm {
		public Tjg() : base("TOSTRING", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return M.GetValueAsString(args[0], null);
		}
	}
}
