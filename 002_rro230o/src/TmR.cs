// FDWEEK: the first day (Sunday) of the week of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmR : Xm {
		public TmR() : base("FDWEEK", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());

			VW first = new VW(date.M(), date.o(), date.E());
			first.k(-first.g());
			return first;
		}
	}
}
