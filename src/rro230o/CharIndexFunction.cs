// CHARINDEX(find, text [, start]): the 1-based position of find in text ignoring case, 0 when absent.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class CharIndexFunction : ScalarFunction {
		public CharIndexFunction() : base("CHARINDEX", 11, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string find = ValueConverter.GetValueAsString(args[0], "");
			string text = ValueConverter.GetValueAsString(args[1], "");
			// start is 1-based, and values below 1 are raised to 1. A missing or NULL start means
			// 1.
			int start = args.Length > 2 && !IsNull(args[2]) ? Math.Max(ValueConverter.GetValueAsInt(args[2], 1), 1) : 1;
			// An empty search text, or a start past the end of the text, yields 0.
			if (find.Length == 0 || start > text.Length) {
				return 0;
			}
			// IndexOf's -1 becomes 0. Finding "b" in "abc" gives 1 + 1 = 2.
			return text.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1;
		}
	}
}
