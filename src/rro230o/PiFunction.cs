// PI: the constant pi.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class PiFunction : ScalarFunction {
		/// <summary>
		/// Both argument counts passed to the base are 0, and the result is Math.PI as a double.
		/// </summary>
		public PiFunction() : base("PI", 8, 0, 0) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			return Math.PI;
		}
	}
}
