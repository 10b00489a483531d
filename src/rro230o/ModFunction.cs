// MOD: the remainder of a division; NULL when dividing by zero.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class ModFunction : ScalarFunction {
		public ModFunction() : base("MOD", 8, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			double divisor = ValueConverter.GetValueAsDouble(args[1], 0);
			if (divisor == 0) {
				return null;
			}
			return ValueConverter.GetValueAsDouble(args[0], 0) % divisor;
		}
	}
}
