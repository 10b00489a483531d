namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the day part of a DateTime value.
	/// </summary>
	class DayFunction : ScalarFunction {
		public DayFunction() : base("DAY", 11, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			return date.GetDay();
		}
	}
}
