namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the last day given a start date.
	/// </summary>
	class Tmp : Xm {
		public Tmp() : base("EOMONTH", 5, 1, 2) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			string startDate = M.GetValueAsString(args[0], null);
			string monthsText = "";
			if (args.Length > 1) {
				monthsText = M.GetValueAsString(args[1], null);
			}
			int monthsToAdd = 0;
			if (startDate == null || startDate.Length <= 0) {
				throw TmD.N("Function", TmD.J("The value for start_date is not a valid date.", new
						object[] { }), new object[0]);
			}
			VW date;
			try {
				date = M.GetValueAsRSBDateTime(startDate, new VW(0L));
			} catch (Exception) {
				throw TmD.N("Function", TmD.J("The value for start_date is not a valid date.", new
							object[] { }), new object[0]);
			}
			if (monthsText != null && monthsText.Length > 0) {
				try {
					monthsToAdd = M.GetValueAsInt(monthsText, 0);
				} catch (Exception) {
					throw TmD.N("Function", TmD.J("The value for month_to_add must be an integer.", new
						object[] { }), new object[0]);
				}
			}
			date.G(monthsToAdd + 1);
			VW lastDay = new VW(date.M(), date.o(), 1);
			lastDay.k(-1);
			return lastDay;
		}
	}
}
