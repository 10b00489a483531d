namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Check if the first string ends with the second. Returns 1 for true, 0 for false.
	/// </summary>
	class TmT : Xm {
		public TmT() : base("ENDSWITH", 11, 2, 2) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return 0;
			}
			string text = M.GetValueAsString(args[0], "").ToUpper();
			string suffix = M.GetValueAsString(args[1], "").ToUpper();
			return (text.EndsWith(suffix) ? 1 : 0);
		}
	}
}
