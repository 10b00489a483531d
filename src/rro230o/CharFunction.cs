// CHAR: the character with a code from 0 to 255; NULL outside that range.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CharFunction : ScalarFunction {
		public CharFunction() : base("CHAR", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			int code = ValueConverter.GetValueAsInt(args[0], 0);
			if (code < 0 || code > 255) {
				return null;
			}
			return ((char)code).ToString();
		}
	}
}
