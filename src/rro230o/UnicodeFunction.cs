// UNICODE: the Unicode code point of the first character of a text; NULL for empty text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class UnicodeFunction : ScalarFunction {
		public UnicodeFunction() : base("UNICODE", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");

			if (text.Length == 0) {
				return null;
			}
			return char.IsSurrogatePair(text, 0) ? char.ConvertToUtf32(text, 0) : (int)text[0];
		}
	}
}
