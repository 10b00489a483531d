// SUBSTRING(text, start [, length]): part of a text from a 1-based start (to the end when no length is given).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tjn : Xm {
		public Tjn() : base("SUBSTRING", 16, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			string text = M.GetValueAsString(args[0], "");

			if (args.Length > 2 && q(args[2])) {
				return null;
			}
			int start = M.GetValueAsInt(args[1], 1);
			int count = args.Length > 2 ? M.GetValueAsInt(args[2], 0) : int.MaxValue;
			if (count < 0) {
				throw TmD.N("Function", TmD.J("Invalid length parameter passed to the {0} function.", new object[] { GetName() }), new object[0]);
			}
			int from = Math.Max(start, 1);
			long to = Math.Min((long)start + count, text.Length + 1L);
			return to <= from ? "" : text.Substring(from - 1, (int)(to - from));
		}
	}
}
