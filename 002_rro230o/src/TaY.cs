// LAST_YEAR: the first day of the previous year.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaY : Xm {
		public TaY() : base("LAST_YEAR", 5, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			return new VW(DateTime.Today.Year - 1, 1, 1);
		}
	}
}
