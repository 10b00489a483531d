// TO_DAYS: the number of days since year 0 (MySQL day number) of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class ToDaysFunction : ScalarFunction {
		public ToDaysFunction() : base("TO_DAYS", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return (date.ToDateTime().Date - DateTime.MinValue).Days + 366;
		}
	}
}
