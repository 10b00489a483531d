// YEAR: the year of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class YearFunction : ScalarFunction {
		public YearFunction() : base("YEAR", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			// Blank text falls back to the default DateTimeValue instead of NULL; other unreadable
			// values throw.
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return date.GetYear();
		}
	}
}
