// TO_DAYS: the number of days since year 0 (MySQL day number) of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tjb : Xm {
		public Tjb() : base("TO_DAYS", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return (date.SC().Date - DateTime.MinValue).Days + 366;
		}
	}
}
