// POWER: a number raised to a power; NULL when the result is not a real number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class PowerFunction : ScalarFunction {
		public PowerFunction() : base("POWER", 8, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			double result = Math.Pow(ValueConverter.GetValueAsDouble(args[0], 0), ValueConverter.GetValueAsDouble(args[1], 0));
			return double.IsNaN(result) ? null : (object)result;
		}
	}
}
