// SMALLDATETIMEFROMPARTS(year, month, day, hour, minute): a date and time to the minute.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SmallDateTimeFromPartsFunction : ScalarFunction {
		public SmallDateTimeFromPartsFunction() : base("SMALLDATETIMEFROMPARTS", 6, 5, 5) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			int[] parts = DateFromPartsFunction.GetIntegerArguments(args);
			// A null parts array from the shared helper returns NULL.
			if (parts == null) {
				return null;
			}
			// Seconds are always 0. An ArgumentException from the DateTimeValue constructor is
			// turned into the shared invalid-parts error naming smalldatetime.
			try {
				return new DateTimeValue(parts[0], parts[1], parts[2], parts[3], parts[4], 0);
			} catch (ArgumentException) {
				throw DateFromPartsFunction.InvalidPartsError("smalldatetime");
			}
		}
	}
}
