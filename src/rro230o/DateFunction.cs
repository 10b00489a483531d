// DATE: the date part (midnight) of a date and time.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class DateFunction : ScalarFunction {
		public DateFunction() : base("DATE", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay());
		}
	}
}
