// LAST_MONTH: the first day of the previous month.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaV : Xm {
		public TaV() : base("LAST_MONTH", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			VW date = new VW(DateTime.Today.Year, DateTime.Today.Month, 1);
			date.G(-1);
			return date;
		}
	}
}
