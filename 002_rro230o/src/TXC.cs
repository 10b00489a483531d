// DATENAME(datepart, date): one part of a date as text (month and weekday by name).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXC : Xm {
		public TXC() : base("DATENAME", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[1])) {
				return null;
			}
			int part = TXf.P(args[0]);
			VW date = M.GetValueAsRSBDateTime(args[1], new VW());
			if (part == 2) {
				return date.wQ("MMMM");
			}
			if (part == 6) {
				return date.wQ("dddd");
			}
			return TXf.V(date, part).ToString();
		}
	}
}
