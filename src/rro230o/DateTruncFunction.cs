/*
 * Truncates a date and time to the start of the period named by a code, DD when the second
 * argument is missing. The code is looked up without any case change in a static map whose values
 * pick a switch branch, and each branch builds a new DateTimeValue with the lower fields zeroed.
 * The week and day branches first step the converted date back with AddDays, which changes that
 * value in place. A NULL date gives NULL and an unknown code raises an invalid date-part error.
 */
using System;

namespace rro230o {
	using EvdeFen.Sql;

	/// <summary>
	/// Truncates a DateTime value based on the specified date-part string. If the
	/// date-part string is not specified, "DD" (day) is used by default.
	/// Syntax: DATE_TRUNC ( date_time_expression [, date_part_string ] ) 
	/// Examples: SELECT DATE_TRUNC( StartDate, 'DD' )
	/// 		 FROM [Projects]
	/// </summary>
	class DateTruncFunction : ScalarFunction {
		/// <summary>
		/// Several codes share a branch, e.g. YYYY, YEAR and Y all truncate to January 1st.
		/// </summary>
		private static OrderedMap datePartMap;
		static DateTruncFunction() {
			datePartMap = new OrderedMap();
			datePartMap.Put("CC", 0);
			datePartMap.Put("SCC", 0);
			datePartMap.Put("SYYYY", 1);
			datePartMap.Put("YYYY", 1);
			datePartMap.Put("YEAR", 1);
			datePartMap.Put("SYEAR", 1);
			datePartMap.Put("YYY", 1);
			datePartMap.Put("YY", 1);
			datePartMap.Put("Y", 1);
			datePartMap.Put("Q", 2);
			datePartMap.Put("MONTH", 3);
			datePartMap.Put("MON", 3);
			datePartMap.Put("MM", 3);
			datePartMap.Put("RM", 3);
			datePartMap.Put("WW", 6);
			datePartMap.Put("W", 7);
			datePartMap.Put("DDD", 4);
			datePartMap.Put("DD", 4);
			datePartMap.Put("J", 4);
			datePartMap.Put("DAY", 5);
			datePartMap.Put("DY", 5);
			datePartMap.Put("D", 5);
			datePartMap.Put("HH", 8);
			datePartMap.Put("HH12", 8);
			datePartMap.Put("HH24", 8);
			datePartMap.Put("MI", 9);
		}
		public DateTruncFunction() : base("DATE_TRUNC", 6, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[0], new DateTimeValue());
			string datePart = null;
			if (args.Length > 1) {
				datePart = ValueConverter.GetValueAsString(args[1], null);
			} else {
				datePart = "DD";
			}
			int kind = -1;
			if (datePartMap.ContainsKey(datePart)) {
				kind = (int)datePartMap.Get(datePart);
			}
			switch (kind) {
			case 0:
				{
					// Centuries start at years ending in 01: 2024 gives (2023 / 100) * 100 + 1 =
					// 2001 and 2000 gives 1901, while years up to 99 are kept as they are.
					var year = date.GetYear();
					if (year > 99) {
						var century = (year - 1) / 100;
						year = century * 100 + 1;
					}
					return new DateTimeValue(year, 1, 1, 0, 0, 0);
				}
			case 1:
				{
					return new DateTimeValue(date.GetYear(), 1, 1, 0, 0, 0);
				}
			case 2:
				{
					var month = date.GetMonth();
					// Goes back to the first month of the quarter: month 8 gives 8 - 7 % 3 = 7.
					return new DateTimeValue(date.GetYear(), month - (month - 1) % 3, 1, 0, 0, 0);
				}
			case 3:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), 1, 0, 0, 0);
				}
			case 6:
				{
					// Steps back to the latest day with the same weekday as January 1st: if that
					// is a Sunday (0) and the date a Wednesday (3), (3 - 0 + 7) % 7 = 3 days; the
					// next branch does the same with the first of the month.
					var yearStart = new DateTimeValue(date.GetYear(), 1, 1, 0, 0, 0);
					date.AddDays(-((date.GetDayOfWeek() - yearStart.GetDayOfWeek() + 7) % 7));
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), 0, 0, 0);
				}
			case 7:
				{
					var monthStart = new DateTimeValue(date.GetYear(), date.GetMonth(), 1, 0, 0, 0);
					date.AddDays(-((date.GetDayOfWeek() - monthStart.GetDayOfWeek() + 7) % 7));
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), 0, 0, 0);
				}
			case 4:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), 0, 0, 0);
				}
			case 5:
				{
					// GetDayOfWeek is 0 on Sunday, so this goes back to the last Sunday, e.g. four
					// days from a Thursday.
					date.AddDays(-date.GetDayOfWeek());
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), 0, 0, 0);
				}
			case 8:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), date.GetHour(), 0, 0);					
				}
			case 9:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), date.GetHour(), date.GetMinute(), 0);					
				}			
			default:
				{
					throw FunctionErrors.Create("Function", FunctionErrors.Format("Invalid date-part string.", new
						object[] { }), new object[0]);
				}
			}
		}

	}
}
