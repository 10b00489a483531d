// TOSTRING: a value as text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class ToStringFunction : ScalarFunction {
		public ToStringFunction() : base("TOSTRING", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			// A non-null value is converted by ValueConverter: doubles in round-trip form,
			// booleans as "true"/"false", byte arrays as hex digits.
			return ValueConverter.GetValueAsString(args[0], null);
		}
	}
}
