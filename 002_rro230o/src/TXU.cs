// CURRENT_DATE: the current date (midnight).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXU : Xm {
		public TXU() : base("CURRENT_DATE", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			return new VW(DateTime.Today);
		}
	}
}
