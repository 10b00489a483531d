// WEEK: the week of the year (weeks start on Sunday, week 1 holds January 1st).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjW : Xm {
		public TjW() : base("WEEK", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.T();
		}
	}
}
