// DATETIME2FROMPARTS(year, month, day, hour, minute, seconds, fractions, precision): a date and time; fractions count 10^-precision seconds.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXD : Xm {
		public TXD() : base("DATETIME2FROMPARTS", 6, 8, 8) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			int[] p = TXE.P(args);
			if (p == null) {
				return null;
			}
			if (p[7] < 0 || p[7] > 7 || p[6] < 0 || p[6] >= (long)Math.Pow(10, p[7])) {
				throw TXE.X("datetime2");
			}
			try {
				return new VW(new DateTime(p[0], p[1], p[2], p[3], p[4], p[5]).AddTicks(p[6] * (long)Math.Pow(10, 7 - p[7])));
			} catch (ArgumentException) {
				throw TXE.X("datetime2");
			}
		}
	}
}
