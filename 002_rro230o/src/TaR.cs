// LDMONTH: the last day of the month of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaR : Xm {
		public TaR() : base("LDMONTH", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return new VW(date.M(), date.o(), DateTime.DaysInMonth(date.M(), date.o()));
		}
	}
}
