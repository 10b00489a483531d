// TIMEFROMPARTS(hour, minute, seconds, fractions, precision): a time of day.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjR : Xm {
		public TjR() : base("TIMEFROMPARTS", 13, 5, 5) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			int[] p = TXE.P(args);
			if (p == null) {
				return null;
			}
			if (p[0] < 0 || p[0] > 23 || p[1] < 0 || p[1] > 59 || p[2] < 0 || p[2] > 59 || p[4] < 0 || p[4] > 7 || p[3] < 0 || p[3] >= (long)Math.Pow(10, p[4])) {
				throw TXE.X("time");
			}
			return new TimeSpan(0, p[0], p[1], p[2]) + TimeSpan.FromTicks(p[3] * (long)Math.Pow(10, 7 - p[4]));
		}
	}
}
