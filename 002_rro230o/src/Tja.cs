// YEAR: the year of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tja : Xm {
		public Tja() : base("YEAR", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.M();
		}
	}
}
