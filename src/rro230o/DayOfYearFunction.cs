namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the DayOfYear part of a DateTime value.
	/// </summary>
	class DayOfYearFunction : ScalarFunction {
		public DayOfYearFunction() : base("DAYOFYEAR", 11, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return date.GetDayOfYear();
		}
	}
}
