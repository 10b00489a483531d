// LDQUARTER: the last day of the quarter of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LdQuarterFunction : ScalarFunction {
		public LdQuarterFunction() : base("LDQUARTER", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());

			DateTimeValue last = new DateTimeValue(date.GetYear(), (date.GetMonth() - 1) / 3 * 3 + 1, 1);
			last.AddMonths(3);
			last.AddDays(-1);
			return last;
		}
	}
}
