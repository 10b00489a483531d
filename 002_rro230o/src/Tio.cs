// SPACE: a text of n spaces; NULL for a negative n.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tio : Xm {
		public Tio() : base("SPACE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			int count = M.GetValueAsInt(args[0], 0);
			return count < 0 ? null : new string(' ', count);
		}
	}
}
