// QUARTER: the quarter (1-4) of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TiY : Xm {
		public TiY() : base("QUARTER", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return (date.o() + 2) / 3;
		}
	}
}
