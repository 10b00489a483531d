// LDMONTH: the last day of the month of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LdMonthFunction : ScalarFunction {
		public LdMonthFunction() : base("LDMONTH", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return new DateTimeValue(date.GetYear(), date.GetMonth(), DateTime.DaysInMonth(date.GetYear(), date.GetMonth()));
		}
	}
}
