namespace rro230o {
	using EvdeFen.Sql;
	
	/// <summary>
	/// Converts a numeric expression from radians to degrees.
	/// </summary>
	class DegreesFunction : ScalarFunction {
		public DegreesFunction() : base("DEGREES", 8, 1, 1) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double radians = ValueConverter.GetValueAsDouble(args[0], 0);
			return (radians * 57.29577951308232);
		}
	}
}
