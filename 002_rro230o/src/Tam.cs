// LOWER: text in lower case.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tam : Xm {
		public Tam() : base("LOWER", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return M.GetValueAsString(args[0], "").ToLowerInvariant();
		}
	}
}
