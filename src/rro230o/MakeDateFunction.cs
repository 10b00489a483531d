// MAKEDATE(year, dayofyear): the date of a day of a year; NULL for a day below 1.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class MakeDateFunction : ScalarFunction {
		public MakeDateFunction() : base("MAKEDATE", 5, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			int year = ValueConverter.GetValueAsInt(args[0], 0);
			int day = ValueConverter.GetValueAsInt(args[1], 0);
			if (day < 1 || year < 1 || year > 9999) {
				return null;
			}
			try {
				return new DateTimeValue(new DateTime(year, 1, 1).AddDays(day - 1));
			} catch (ArgumentOutOfRangeException) {
				return null;
			}
		}
	}
}
