// DATENAME(datepart, date): one part of a date as text (month and weekday by name).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class DateNameFunction : ScalarFunction {
		public DateNameFunction() : base("DATENAME", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[1])) {
				return null;
			}
			int part = DatePartFunction.ParseDatePart(args[0]);
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[1], new DateTimeValue());
			if (part == 2) {
				return date.Format("MMMM");
			}
			if (part == 6) {
				return date.Format("dddd");
			}
			return DatePartFunction.GetDatePart(date, part).ToString();
		}
	}
}
