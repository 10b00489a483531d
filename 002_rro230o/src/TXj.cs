namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the name of the weekday given a DateTime.
	/// </summary>
	class TXj : Xm {
		private static string[] dayNames = new string[]{"Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"
			, "Sunday"};
	
		public TXj() : base("DAYNAME", 16, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			if (q(args[0]) || M.GetValueAsString(args[0], null)
				 .Length == 0) {
				return null;
			}
			VW date;
			if (args[0] is VW) {
				date = (VW)args[0];
			} else {
				date = M.GetValueAsRSBDateTime(args[0], new VW());
			}
			int firstDay = 1;
			int dayOfWeek = date.g();
			if (dayOfWeek >= firstDay) {
				return dayNames[dayOfWeek - firstDay];
			}
			return dayNames[6 - dayOfWeek];
		}
	}
}
