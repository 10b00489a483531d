/*
 * Truncates a date and time to the start of a named period: the date part text is lower-cased and
 * looked up in a static name-to-kind map, and the kind picks a switch branch that rebuilds a
 * DateTimeValue from the fields it keeps. The optional third argument sets the first day of the
 * week and matters only for the week branch. A NULL or empty date part raises an error, a NULL
 * date gives NULL, and an unknown part raises an invalid date-part error.
 */
using System;

namespace rro230o {
	using EvdeFen.Sql;

	/// <summary>
	/// Truncates a DateTime value based on the specified date-part string. 
	/// Syntax: DATE_TRUNC2 ( date_part_string , date_time_expression, start_of_week )   
	/// Examples: SELECT DATE_TRUNC2( 'month', SV_VER.mydatetime, 'tuesday' )
	/// 		 FROM SV_VER
	/// The start_of_week parameter is used to determine where weeks (for the week date part)
	/// start. It is not case sensitive and it is a nonstandard parameter. If the optional
	/// start_of_week parameter is not specified, Sunday is the implied default value.
	/// </summary>
	class DateTrunc2Function : ScalarFunction {
		/// <summary>
		/// Filled once by the static constructor with lower-case names; dayofyear, weekday and day
		/// share kind 7, so all three truncate to midnight.
		/// </summary>
		private static OrderedMap dateParts;
		static DateTrunc2Function() {
			dateParts = new OrderedMap();
			dateParts.Put("millennium", 0);
			dateParts.Put("century", 1);
			dateParts.Put("decade", 2);
			dateParts.Put("year", 3);
			dateParts.Put("quarter", 4);
			dateParts.Put("month", 5);
			dateParts.Put("week", 6);
			dateParts.Put("dayofyear", 7);
			dateParts.Put("weekday", 7);
			dateParts.Put("day", 7);
			dateParts.Put("hour", 8);
			dateParts.Put("minute", 9);
			dateParts.Put("second", 10);
		}
		public DateTrunc2Function() : base("DATE_TRUNC2", 6, 2, 3) { }
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			// The date part is checked before the date, so a NULL or empty part is an error even
			// when the date is NULL.
			if (IsNull(args[0]) ||
				ValueConverter.GetValueAsString(args[0], null).Length == 0) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("The date part cannot be null.", new
						object[] { }), new object[0]);
			}
			if (IsNull(args[1])) {
				return null;
			}
			// Start of Week
			int weekStart = 0;
			// Values match GetDayOfWeek, where Sunday is 0; any text other than the seven English
			// day names, in any case, leaves Sunday.
			if (args.Length > 2 && !IsNull(args[2])) {
				string dayName = ValueConverter.GetValueAsString(args[2], null);
				if (EngineUtil.EqualsIgnoreCase(dayName, "sunday")) {
					weekStart = 0;
				} else if (EngineUtil.EqualsIgnoreCase(dayName, "monday")) {
					weekStart = 1;
				} else if (EngineUtil.EqualsIgnoreCase(dayName, "tuesday")) {
					weekStart = 2;
				} else if (EngineUtil.EqualsIgnoreCase(dayName, "wednesday")) {
					weekStart = 3;
				} else if (EngineUtil.EqualsIgnoreCase(dayName, "thursday")) {
					weekStart = 4;
				} else if (EngineUtil.EqualsIgnoreCase(dayName, "friday")) {
					weekStart = 5;
				} else if (EngineUtil.EqualsIgnoreCase(dayName, "saturday")) {
					weekStart = 6;
				}
			}
			DateTimeValue date = ValueConverter.GetValueAsRSBDateTime(args[1], new DateTimeValue());
			int kind = -1;
			string datePart = ValueConverter.GetValueAsString(args[0], null).ToLower();
			if (dateParts.ContainsKey(datePart)) {
				kind = (int)dateParts.Get(datePart.ToLower());
			}
			switch (kind) {
			case 0:
				{
					// Integer division drops the lower digits of the year: 2024 gives 2000 here,
					// 2000 for century and 2020 for decade.
					var millennium = 1000 * (date.GetYear() / 1000);
					return new DateTimeValue(millennium, 1, 1);
				}
			case 1:
				{
					var century = 100 * (date.GetYear() / 100);
					return new DateTimeValue(century, 1, 1);
				}			
			case 2:
				{
					var decade = 10 * (date.GetYear() / 10);
					return new DateTimeValue(decade, 1, 1);
				}
			case 3:
				{
					return new DateTimeValue(date.GetYear(), 1, 1);
				}
			case 4:
				{
					// Month 8 gives (8 - 1) / 3 = 2, so the result starts in month 7.
					var quarter = (date.GetMonth() - 1) / 3;
					return new DateTimeValue(date.GetYear(), quarter * 3 + 1, 1);
				}
			case 5:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), 1);
				}
			case 6:
				{
					var dayOfWeek = date.GetDayOfWeek();

					// The offset is the number of days since the week start, wrapping by 7: with a
					// Tuesday start (2), a Monday (1) gives 1 - 2 + 7 = 6, back to the previous
					// Tuesday, and the start day itself gives 0.
					int offset = 0;
					if (dayOfWeek > weekStart) {
						offset = (dayOfWeek - weekStart);
					} else if (dayOfWeek < weekStart) {
						offset = (dayOfWeek - weekStart + 7);
					}
					// Rebuilding at midnight first drops the time; AddDays then changes result in
					// place.
					var result = new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay());
					result.AddDays(-offset);
					return result;
				}
			case 7:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay());
				}
			case 8:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), date.GetHour(), 0, 0);					
				}
			case 9:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), date.GetHour(), date.GetMinute(), 0);
				}
			case 10:
				{
					return new DateTimeValue(date.GetYear(), date.GetMonth(), date.GetDay(), date.GetHour(), date.GetMinute(), date.GetSecond());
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
