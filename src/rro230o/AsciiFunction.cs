// ASCII: the character code of the first character of a text; NULL for empty text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class AsciiFunction : ScalarFunction {
		public AsciiFunction() : base("ASCII", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");

			if (text.Length == 0) {
				return null;
			}
			return (int)text[0];
		}
	}
}
