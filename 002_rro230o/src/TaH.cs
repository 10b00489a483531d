// LDWEEK: the last day (Saturday) of the week of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaH : Xm {
		public TaH() : base("LDWEEK", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());

			VW last = new VW(date.M(), date.o(), date.E());
			last.k(6 - last.g());
			return last;
		}
	}
}
