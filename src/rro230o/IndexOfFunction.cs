// INDEXOF(text, find [, start]): the 0-based index of find in text ignoring case, -1 when absent.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class IndexOfFunction : ScalarFunction {
		public IndexOfFunction() : base("INDEXOF", 11, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string text = ValueConverter.GetValueAsString(args[0], "");
			string find = ValueConverter.GetValueAsString(args[1], "");
			// The start index is 0 when the third argument is omitted or NULL.
			int start = args.Length > 2 && !IsNull(args[2]) ? ValueConverter.GetValueAsInt(args[2], 0) : 0;
			// Example: for text "abc" a start from 0 to 3 is searched; start 3 returns -1 unless
			// find is empty, which gives 3. A start outside that range returns -1 before IndexOf
			// could throw.
			if (start < 0 || start > text.Length) {
				return -1;
			}
			return text.IndexOf(find, start, StringComparison.OrdinalIgnoreCase);
		}
	}
}
