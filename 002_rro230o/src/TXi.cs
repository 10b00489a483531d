namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the day part of a DateTime value.
	/// </summary>
	class TXi : Xm {
		public TXi() : base("DAY", 11, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			VW date = M.GetValueAsRSBDateTime(args[0], new VW());
			return date.E();
		}
	}
}
