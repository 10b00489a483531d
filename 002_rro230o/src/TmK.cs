namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the exponential value of a given number.
	/// </summary>
	class TmK : Xm {
		public TmK() : base("EXP", 8, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			double exponent = M.GetValueAsDouble(args[0], 1);
			return Math.Pow(Math.E, exponent);
		}
	}
}
