// TIMEFROMPARTS(hour, minute, seconds, fractions, precision): a time of day.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TimeFromPartsFunction : ScalarFunction {
		public TimeFromPartsFunction() : base("TIMEFROMPARTS", 13, 5, 5) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			int[] parts = DateFromPartsFunction.GetIntegerArguments(args);
			if (parts == null) {
				return null;
			}
			// The fraction must fit in precision digits: with precision 3, fractions 0 through 999
			// are accepted.
			if (parts[0] < 0 || parts[0] > 23 || parts[1] < 0 || parts[1] > 59 || parts[2] < 0 || parts[2] > 59 || parts[4] < 0 || parts[4] > 7 || parts[3] < 0 || parts[3] >= (long)Math.Pow(10, parts[4])) {
				throw DateFromPartsFunction.InvalidPartsError("time");
			}
			// The fraction is scaled to 100-ns ticks: fraction 5 at precision 3 is 5 × 10^4 ticks,
			// which is 5 ms.
			return new TimeSpan(0, parts[0], parts[1], parts[2]) + TimeSpan.FromTicks(parts[3] * (long)Math.Pow(10, 7 - parts[4]));
		}
	}
}
