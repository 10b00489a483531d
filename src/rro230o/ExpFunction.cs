namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Returns the exponential value of a given number.
	/// </summary>
	class ExpFunction : ScalarFunction {
		public ExpFunction() : base("EXP", 8, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double exponent = ValueConverter.GetValueAsDouble(args[0], 1);
			return Math.Pow(Math.E, exponent);
		}
	}
}
