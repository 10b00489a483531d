// CHAR_LENGTH: the number of characters of a text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CharLengthFunction : ScalarFunction {
		public CharLengthFunction() : base("CHAR_LENGTH", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			// Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane
			// counts as two, and empty text gives 0.
			return ValueConverter.GetValueAsString(args[0], "").Length;
		}
	}
}
