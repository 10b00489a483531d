// LEN: the number of characters of a text, trailing spaces not counted.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Taf : Xm {
		public Taf() : base("LEN", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return M.GetValueAsString(args[0], "").TrimEnd(' ').Length;
		}
	}
}
