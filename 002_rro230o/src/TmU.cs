// FDMONTH: the first day of the month of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmU : Xm {
		public TmU() : base("FDMONTH", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return new VW(date.M(), date.o(), 1);
		}
	}
}
