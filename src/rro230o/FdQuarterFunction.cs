// FDQUARTER: the first day of the quarter of a date.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	/// <summary>
	/// Returns the first day of the date's quarter, or null for a null argument: (month - 1) / 3 *
	/// 3 + 1 maps month 8 to 7 / 3 = 2, then 2 * 3 + 1 = 7.
	/// </summary>
	class FdQuarterFunction : ScalarFunction {
		public FdQuarterFunction() : base("FDQUARTER", 5, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return new DateTimeValue(date.GetYear(), (date.GetMonth() - 1) / 3 * 3 + 1, 1);
		}
	}
}
