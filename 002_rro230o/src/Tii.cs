// SMALLDATETIMEFROMPARTS(year, month, day, hour, minute): a date and time to the minute.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tii : Xm {
		public Tii() : base("SMALLDATETIMEFROMPARTS", 6, 5, 5) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			int[] p = TXE.P(args);
			if (p == null) {
				return null;
			}
			try {
				return new VW(p[0], p[1], p[2], p[3], p[4], 0);
			} catch (ArgumentException) {
				throw TXE.X("smalldatetime");
			}
		}
	}
}
