// MONTH: the month (1-12) of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaS : Xm {
		public TaS() : base("MONTH", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.o();
		}
	}
}
