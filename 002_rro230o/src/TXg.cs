// DATE: the date part (midnight) of a date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXg : Xm {
		public TXg() : base("DATE", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return new VW(date.M(), date.o(), date.E());
		}
	}
}
