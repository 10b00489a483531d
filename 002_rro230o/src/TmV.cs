// EXTRACT(unit FROM date): one part of a date as a number; the units are those of DATEPART.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TmV : Xm {
		public TmV() : base("EXTRACT", 11, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[1])) {
				return null;
			}
			int part = TXf.P(args[0]);
			return TXf.V(M.GetValueAsRSBDateTime(args[1], new VW()), part);
		}
	}
}
