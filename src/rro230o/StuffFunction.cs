// STUFF(text, start, length, insert): text with length characters from start replaced by insert; NULL for a start outside the text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class StuffFunction : ScalarFunction {
		public StuffFunction() : base("STUFF", 16, 4, 4) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1]) || IsNull(args[2])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");
			int start = ValueConverter.GetValueAsInt(args[1], 0);
			int length = ValueConverter.GetValueAsInt(args[2], 0);
			if (start < 1 || start > text.Length || length < 0) {
				return null;
			}
			length = Math.Min(length, text.Length - start + 1);
			return text.Substring(0, start - 1) + ValueConverter.GetValueAsString(args[3], "") + text.Substring(start - 1 + length);
		}
	}
}
