// REPLICATE(text, n): text repeated n times; NULL for a negative n.
namespace rro230o {
	using System;
	using System.Text;
	using EvdeFen.Sql;

	class TiE : Xm {
		public TiE() : base("REPLICATE", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			int count = M.GetValueAsInt(args[1], 0);
			return count < 0 ? null : new StringBuilder().Insert(0, M.GetValueAsString(args[0], ""), count).ToString();
		}
	}
}
