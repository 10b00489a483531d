// DATETIMEFROMPARTS(year, month, day, hour, minute, seconds, milliseconds): a date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class DateTimeFromPartsFunction : ScalarFunction {
		public DateTimeFromPartsFunction() : base("DATETIMEFROMPARTS", 6, 7, 7) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			int[] parts = DateFromPartsFunction.GetIntegerArguments(args);
			if (parts == null) {
				return null;
			}
			try {
				// The seventh part is milliseconds; out-of-range parts such as hour 24 or 1000 ms
				// make the DateTime constructor throw, reported below as invalid arguments.
				return new DateTimeValue(new DateTime(parts[0], parts[1], parts[2], parts[3], parts[4], parts[5], parts[6]));
			} catch (ArgumentException) {
				throw DateFromPartsFunction.InvalidPartsError("datetime");
			}
		}
	}
}
