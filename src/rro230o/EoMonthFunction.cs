/*
 * Computes the last day of the month that lies a given number of months after a start date, using
 * zero months when the second argument is absent or empty. A null start gives null. An empty or
 * unparseable start, or a month count that is not an integer, raises an error.
 */
namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the last day given a start date.
	/// </summary>
	class EoMonthFunction : ScalarFunction {
		public EoMonthFunction() : base("EOMONTH", 5, 1, 2) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string startDate = ValueConverter.GetValueAsString(args[0], null);
			string monthsText = "";
			if (args.Length > 1) {
				monthsText = ValueConverter.GetValueAsString(args[1], null);
			}
			int monthsToAdd = 0;
			if (startDate == null || startDate.Length <= 0) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("The value for start_date is not a valid date.", new
						object[] { }), new object[0]);
			}
			DateTimeValue date;
			try {
				date = ValueConverter.GetValueAsRSBDateTime(startDate, new DateTimeValue(0L));
			} catch (Exception) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("The value for start_date is not a valid date.", new
							object[] { }), new object[0]);
			}
			if (monthsText != null && monthsText.Length > 0) {
				try {
					monthsToAdd = ValueConverter.GetValueAsInt(monthsText, 0);
				} catch (Exception) {
					throw FunctionErrors.Create("Function", FunctionErrors.Format("The value for month_to_add must be an integer.", new
						object[] { }), new object[0]);
				}
			}
			// Going one month further, taking its first day and stepping back a day avoids month
			// lengths. For example, a January start with 1 to add goes to March, then March 1,
			// then the last day of February.
			date.AddMonths(monthsToAdd + 1);
			DateTimeValue lastDay = new DateTimeValue(date.GetYear(), date.GetMonth(), 1);
			lastDay.AddDays(-1);
			return lastDay;
		}
	}
}
