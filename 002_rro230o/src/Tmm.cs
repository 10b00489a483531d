// GREATEST: the largest of the arguments (numbers, dates or text); NULL arguments are ignored.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tmm : Xm {
		public Tmm() : base("GREATEST", -99, 1, -1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			object best = null;
			foreach (object arg in args) {
				if (!q(arg) && (best == null || TaE.C(arg, best) > 0)) {
					best = arg;
				}
			}
			return best;
		}
	}
}
