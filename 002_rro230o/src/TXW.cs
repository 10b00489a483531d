// DATETIMEFROMPARTS(year, month, day, hour, minute, seconds, milliseconds): a date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXW : Xm {
		public TXW() : base("DATETIMEFROMPARTS", 6, 7, 7) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			int[] p = TXE.P(args);
			if (p == null) {
				return null;
			}
			try {
				return new VW(new DateTime(p[0], p[1], p[2], p[3], p[4], p[5], p[6]));
			} catch (ArgumentException) {
				throw TXE.X("datetime");
			}
		}
	}
}
