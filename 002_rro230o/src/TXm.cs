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
	class TXm : Xm {
		private static pma datePartMap;
		static TXm() {
			datePartMap = new pma();
			datePartMap.aw("CC", 0);
			datePartMap.aw("SCC", 0);
			datePartMap.aw("SYYYY", 1);
			datePartMap.aw("YYYY", 1);
			datePartMap.aw("YEAR", 1);
			datePartMap.aw("SYEAR", 1);
			datePartMap.aw("YYY", 1);
			datePartMap.aw("YY", 1);
			datePartMap.aw("Y", 1);
			datePartMap.aw("Q", 2);
			datePartMap.aw("MONTH", 3);
			datePartMap.aw("MON", 3);
			datePartMap.aw("MM", 3);
			datePartMap.aw("RM", 3);
			datePartMap.aw("WW", 6);
			datePartMap.aw("W", 7);
			datePartMap.aw("DDD", 4);
			datePartMap.aw("DD", 4);
			datePartMap.aw("J", 4);
			datePartMap.aw("DAY", 5);
			datePartMap.aw("DY", 5);
			datePartMap.aw("D", 5);
			datePartMap.aw("HH", 8);
			datePartMap.aw("HH12", 8);
			datePartMap.aw("HH24", 8);
			datePartMap.aw("MI", 9);
		}
		public TXm() : base("DATE_TRUNC", 6, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			string datePart = null;
			if (args.Length > 1) {
				datePart = M.GetValueAsString(args[1], null);
			} else {
				datePart = "DD";
			}
			int kind = -1;
			if (datePartMap.ContainsKey(datePart)) {
				kind = (int)datePartMap.A(datePart);
			}
			switch (kind) {
			case 0:
				{
					var year = date.M();
					if (year > 99) {
						var century = (year - 1) / 100;
						year = century * 100 + 1;
					}
					return new VW(year, 1, 1, 0, 0, 0);
				}
			case 1:
				{
					return new VW(date.M(), 1, 1, 0, 0, 0);
				}
			case 2:
				{
					var month = date.o();
					return new VW(date.M(), month - (month - 1) % 3, 1, 0, 0, 0);
				}
			case 3:
				{
					return new VW(date.M(), date.o(), 1, 0, 0, 0);
				}
			case 6:
				{
					var yearStart = new VW(date.M(), 1, 1, 0, 0, 0);
					date.k(-((date.g() - yearStart.g() + 7) % 7));
					return new VW(date.M(), date.o(), date.E(), 0, 0, 0);
				}
			case 7:
				{
					var monthStart = new VW(date.M(), date.o(), 1, 0, 0, 0);
					date.k(-((date.g() - monthStart.g() + 7) % 7));
					return new VW(date.M(), date.o(), date.E(), 0, 0, 0);
				}
			case 4:
				{
					return new VW(date.M(), date.o(), date.E(), 0, 0, 0);
				}
			case 5:
				{
					date.k(-date.g());
					return new VW(date.M(), date.o(), date.E(), 0, 0, 0);
				}
			case 8:
				{
					return new VW(date.M(), date.o(), date.E(), date.Sk(), 0, 0);					
				}
			case 9:
				{
					return new VW(date.M(), date.o(), date.E(), date.Sk(), date.Sy(), 0);					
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
