// STUFF(text, start, length, insert): text with length characters from start replaced by insert; NULL for a start outside the text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TjK : Xm {
		public TjK() : base("STUFF", 16, 4, 4) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1]) || q(args[2])) {
				return null;
			}
			string text = M.GetValueAsString(args[0], "");
			int start = M.GetValueAsInt(args[1], 0);
			int length = M.GetValueAsInt(args[2], 0);
			if (start < 1 || start > text.Length || length < 0) {
				return null;
			}
			length = Math.Min(length, text.Length - start + 1);
			return text.Substring(0, start - 1) + M.GetValueAsString(args[3], "") + text.Substring(start - 1 + length);
		}
	}
}
