// POSITION(find IN text): the 1-based position of find in text ignoring case, 0 when absent.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TiV : Xm {
		public TiV() : base("POSITION", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			return M.GetValueAsString(args[1], "").IndexOf(M.GetValueAsString(args[0], ""), StringComparison.OrdinalIgnoreCase) + 1;
		}
	}
}
