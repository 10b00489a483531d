// CHAR_LENGTH: the number of characters of a text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TXT : Xm {
		public TXT() : base("CHAR_LENGTH", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return M.GetValueAsString(args[0], "").Length;
		}
	}
}
