// LDQUARTER: the last day of the quarter of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tab : Xm {
		public Tab() : base("LDQUARTER", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());

			VW last = new VW(date.M(), (date.o() - 1) / 3 * 3 + 1, 1);
			last.G(3);
			last.k(-1);
			return last;
		}
	}
}
