// RIGHT(text, n): the last n characters of a text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class RightFunction : ScalarFunction {
		public RightFunction() : base("RIGHT", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");
			int count = ValueConverter.GetValueAsInt(args[1], 0);
			// A negative count raises the invalid-length error, naming this function; a count of
			// zero yields an empty string.
			if (count < 0) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("Invalid length parameter passed to the {0} function.", new object[] { GetName() }), new object[0]);
			}
			// The count is clamped to the text length, so RIGHT('abc', 5) takes Substring(0) and
			// gives 'abc', while RIGHT('abc', 2) takes Substring(1) and gives 'bc'.
			return text.Substring(text.Length - Math.Min(count, text.Length));
		}
	}
}
