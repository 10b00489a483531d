// REVERSE: a text with its characters in reverse order.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TiC : Xm {
		public TiC() : base("REVERSE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			char[] chars = M.GetValueAsString(args[0], "").ToCharArray();
			Array.Reverse(chars);
			return new string(chars);
		}
	}
}
