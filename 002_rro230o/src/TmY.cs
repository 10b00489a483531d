// FDQUARTER: the first day of the quarter of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmY : Xm {
		public TmY() : base("FDQUARTER", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return new VW(date.M(), (date.o() - 1) / 3 * 3 + 1, 1);
		}
	}
}
