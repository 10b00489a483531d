// LAST_WEEK: the first day (Sunday) of the previous week.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaU : Xm {
		public TaU() : base("LAST_WEEK", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			VW date = new VW(DateTime.Today);
			date.k(-date.g() - 7);
			return date;
		}
	}
}
