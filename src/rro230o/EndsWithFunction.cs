namespace rro230o {
	using System;
	using EvdeFen.Sql;
	
	/// <summary>
	/// Check if the first string ends with the second. Returns 1 for true, 0 for false.
	/// </summary>
	class EndsWithFunction : ScalarFunction {
		public EndsWithFunction() : base("ENDSWITH", 11, 2, 2) { }
	
		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return 0;
			}
			string text = ValueConverter.GetValueAsString(args[0], "").ToUpper();
			string suffix = ValueConverter.GetValueAsString(args[1], "").ToUpper();
			return (text.EndsWith(suffix) ? 1 : 0);
		}
	}
}
