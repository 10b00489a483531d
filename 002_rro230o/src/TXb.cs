// DATEADD(datepart, number, date): a date with a number of date parts added.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXb : Xm {
		public TXb() : base("DATEADD", 6, 3, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[1]) || q(args[2])) {
				return null;
			}
			int part = TXf.P(args[0]);
			int number = M.GetValueAsInt(args[1], 0);
			DateTime t = M.GetValueAsRSBDateTime(args[2], new VW()).SC();
			try {
				switch (part) {
				case 0: return new VW(t.AddYears(number));
				case 1: return new VW(t.AddMonths(number * 3));
				case 2: return new VW(t.AddMonths(number));
				case 5:
				case 13: return new VW(t.AddDays(number * 7.0));
				case 7: return new VW(t.AddHours(number));
				case 8: return new VW(t.AddMinutes(number));
				case 9: return new VW(t.AddSeconds(number));
				case 10: return new VW(t.AddMilliseconds(number));
				case 11: return new VW(t.AddTicks(number * 10L));
				case 12: return new VW(t.AddTicks(number / 100));
				default: return new VW(t.AddDays(number));
				}
			} catch (ArgumentOutOfRangeException) {
				throw TmD.N("Function", TmD.J("Adding a value to a date caused an overflow.", new object[0]), new object[0]);
			}
		}
	}
}
