/*
 * Gives the English weekday name of a date: a DateTimeValue is used directly and other values are
 * converted, then the weekday number, 0 for Sunday, indexes a Monday-first table. NULL or empty
 * text gives NULL.
 */
namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the name of the weekday given a DateTime.
	/// </summary>
	class DayNameFunction : ScalarFunction {
		private static string[] dayNames = new string[]{"Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"
			, "Sunday"};
	
		public DayNameFunction() : base("DAYNAME", 16, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			if (IsNull(args[0]) || ValueConverter.GetValueAsString(args[0], null)
				 .Length == 0) {
				return null;
			}
			DateTimeValue date;
			if (args[0] is DateTimeValue) {
				date = (DateTimeValue)args[0];
			} else {
				date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			}
			int firstDay = 1;
			int dayOfWeek = date.GetDayOfWeek();
			// Monday to Saturday (1..6) use index dayOfWeek - 1, and Sunday (0) falls through to 6
			// - 0 = 6, the last entry.
			if (dayOfWeek >= firstDay) {
				return dayNames[dayOfWeek - firstDay];
			}
			return dayNames[6 - dayOfWeek];
		}
	}
}
