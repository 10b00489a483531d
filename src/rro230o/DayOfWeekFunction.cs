namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the weekday part of a DateTime value where 1-Sunday, 2-Monday..., 7-Saturday
	/// </summary>
	class DayOfWeekFunction : ScalarFunction {
		public DayOfWeekFunction() : base("DAYOFWEEK", 11, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return date.GetDayOfWeek() + 1;
		}
	}
}
