// LOCATE(find, text [, start]): the 1-based position of find in text ignoring case, 0 when absent.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TaD : Xm {
		public TaD() : base("LOCATE", 11, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			string find = M.GetValueAsString(args[0], "");
			string text = M.GetValueAsString(args[1], "");
			if (args.Length > 2 && q(args[2])) {
				return null;
			}
			int start = args.Length > 2 ? M.GetValueAsInt(args[2], 1) : 1;
			if (start < 1 || start > text.Length + 1) {
				return 0;
			}
			return text.IndexOf(find, start - 1, StringComparison.OrdinalIgnoreCase) + 1;
		}
	}
}
