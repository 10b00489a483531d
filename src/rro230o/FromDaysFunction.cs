// FROM_DAYS: the date of a MySQL day number (see TO_DAYS); NULL before year 1.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class FromDaysFunction : ScalarFunction {
		public FromDaysFunction() : base("FROM_DAYS", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			int days = ValueConverter.GetValueAsInt(args[0], 0) - 366;
			if (days < 0 || days > (DateTime.MaxValue - DateTime.MinValue).Days) {
				return null;
			}
			return new DateTimeValue(DateTime.MinValue.AddDays(days));
		}
	}
}
