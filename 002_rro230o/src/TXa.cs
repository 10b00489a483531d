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
	class TXa : Xm {
		private static pma dateParts;
		static TXa() {
			dateParts = new pma();
			dateParts.aw("millennium", 0);
			dateParts.aw("century", 1);
			dateParts.aw("decade", 2);
			dateParts.aw("year", 3);
			dateParts.aw("quarter", 4);
			dateParts.aw("month", 5);
			dateParts.aw("week", 6);
			dateParts.aw("dayofyear", 7);
			dateParts.aw("weekday", 7);
			dateParts.aw("day", 7);
			dateParts.aw("hour", 8);
			dateParts.aw("minute", 9);
			dateParts.aw("second", 10);
		}
		public TXa() : base("DATE_TRUNC2", 6, 2, 3) { }
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) ||
				M.GetValueAsString(args[0], null).Length == 0) {
				throw TmD.N("Function", TmD.J("The date part cannot be null.", new
						object[] { }), new object[0]);
			}
			if (q(args[1])) {
				return null;
			}
			// Start of Week
			int weekStart = 0;
			if (args.Length > 2 && !q(args[2])) {
				string dayName = M.GetValueAsString(args[2], null);
				if (YW.sy(dayName, "sunday")) {
					weekStart = 0;
				} else if (YW.sy(dayName, "monday")) {
					weekStart = 1;
				} else if (YW.sy(dayName, "tuesday")) {
					weekStart = 2;
				} else if (YW.sy(dayName, "wednesday")) {
					weekStart = 3;
				} else if (YW.sy(dayName, "thursday")) {
					weekStart = 4;
				} else if (YW.sy(dayName, "friday")) {
					weekStart = 5;
				} else if (YW.sy(dayName, "saturday")) {
					weekStart = 6;
				}
			}
			VW date = M.GetValueAsRSBDateTime(args[1], new VW());
			int kind = -1;
			string datePart = M.GetValueAsString(args[0], null).ToLower();
			if (dateParts.ContainsKey(datePart)) {
				kind = (int)dateParts.A(datePart.ToLower());
			}
			switch (kind) {
			case 0:
				{
					var millennium = 1000 * (date.M() / 1000);
					return new VW(millennium, 1, 1);
				}
			case 1:
				{
					var century = 100 * (date.M() / 100);
					return new VW(century, 1, 1);
				}			
			case 2:
				{
					var decade = 10 * (date.M() / 10);
					return new VW(decade, 1, 1);
				}
			case 3:
				{
					return new VW(date.M(), 1, 1);
				}
			case 4:
				{
					var quarter = (date.o() - 1) / 3;
					return new VW(date.M(), quarter * 3 + 1, 1);
				}
			case 5:
				{
					return new VW(date.M(), date.o(), 1);
				}
			case 6:
				{
					var dayOfWeek = date.g();

					int offset = 0;
					if (dayOfWeek > weekStart) {
						offset = (dayOfWeek - weekStart);
					} else if (dayOfWeek < weekStart) {
						offset = (dayOfWeek - weekStart + 7);
					}
					var result = new VW(date.M(), date.o(), date.E());
					result.k(-offset);
					return result;
				}
			case 7:
				{
					return new VW(date.M(), date.o(), date.E());
				}
			case 8:
				{
					return new VW(date.M(), date.o(), date.E(), date.Sk(), 0, 0);					
				}
			case 9:
				{
					return new VW(date.M(), date.o(), date.E(), date.Sk(), date.Sy(), 0);
				}
			case 10:
				{
					return new VW(date.M(), date.o(), date.E(), date.Sk(), date.Sy(), date.Sl());
				}
			default:
				{
					throw TmD.N("Function", TmD.J("Invalid date-part string.", new
						object[] { }), new object[0]);
				}
			}
		}
	}
}
