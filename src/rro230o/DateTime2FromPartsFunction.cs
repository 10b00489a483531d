// DATETIME2FROMPARTS(year, month, day, hour, minute, seconds, fractions, precision): a date and time; fractions count 10^-precision seconds.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class DateTime2FromPartsFunction : ScalarFunction {
		public DateTime2FromPartsFunction() : base("DATETIME2FROMPARTS", 6, 8, 8) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			int[] parts = DateFromPartsFunction.GetIntegerArguments(args);
			if (parts == null) {
				return null;
			}
			// Precision must lie in 0..7 and the fractions must fit in that many digits, e.g.
			// precision 3 allows 0..999.
			if (parts[7] < 0 || parts[7] > 7 || parts[6] < 0 || parts[6] >= (long)Math.Pow(10, parts[7])) {
				throw DateFromPartsFunction.InvalidPartsError("datetime2");
			}
			try {
				// A tick is 10^-7 seconds, so each fraction unit is 10^(7 - precision) ticks:
				// precision 3 with fractions 5 adds 50000 ticks, which is 5 ms.
				return new DateTimeValue(new DateTime(parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]).AddTicks(parts[6] * (long)Math.Pow(10, 7 - parts[7])));
			} catch (ArgumentException) {
				throw DateFromPartsFunction.InvalidPartsError("datetime2");
			}
		}
	}
}
