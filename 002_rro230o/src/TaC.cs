// LEFT(text, n): the first n characters of a text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaC : Xm {
		public TaC() : base("LEFT", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			string text = M.GetValueAsString(args[0], "");
			int count = M.GetValueAsInt(args[1], 0);
			if (count < 0) {
				throw TmD.N("Function", TmD.J("Invalid length parameter passed to the {0} function.", new object[] { GetName() }), new object[0]);
			}
			return text.Substring(0, Math.Min(count, text.Length));
		}
	}
}
