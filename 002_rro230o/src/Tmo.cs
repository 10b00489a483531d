// INDEXOF(text, find [, start]): the 0-based index of find in text ignoring case, -1 when absent.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tmo : Xm {
		public Tmo() : base("INDEXOF", 11, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			string text = M.GetValueAsString(args[0], "");
			string find = M.GetValueAsString(args[1], "");
			int start = args.Length > 2 && !q(args[2]) ? M.GetValueAsInt(args[2], 0) : 0;
			if (start < 0 || start > text.Length) {
				return -1;
			}
			return text.IndexOf(find, start, StringComparison.OrdinalIgnoreCase);
		}
	}
}
