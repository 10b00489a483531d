namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the weekday part of a DateTime value where 1-Sunday, 2-Monday..., 7-Saturday
	/// </summary>
	class TXQ : Xm {
		public TXQ() : base("DAYOFWEEK", 11, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.g() + 1;
		}
	}
}
