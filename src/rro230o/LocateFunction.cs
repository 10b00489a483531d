// LOCATE(find, text [, start]): the 1-based position of find in text ignoring case, 0 when absent.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LocateFunction : ScalarFunction {
		public LocateFunction() : base("LOCATE", 11, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string find = ValueConverter.GetValueAsString(args[0], "");
			string text = ValueConverter.GetValueAsString(args[1], "");
			if (args.Length > 2 && IsNull(args[2])) {
				return null;
			}
			int start = args.Length > 2 ? ValueConverter.GetValueAsInt(args[2], 1) : 1;
			if (start < 1 || start > text.Length + 1) {
				return 0;
			}
			return text.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1;
		}
	}
}
