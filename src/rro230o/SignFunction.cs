// SIGN: -1, 0 or 1 by the sign of a number.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SignFunction : ScalarFunction {
		public SignFunction() : base("SIGN", 8, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			double x = ValueConverter.GetValueAsDouble(args[0], 0);
			// Math.Sign returns an int, and the cast returns it as a double: -3.7 gives -1.0. A
			// NaN input makes Math.Sign throw.
			return (double)Math.Sign(x);
		}
	}
}
