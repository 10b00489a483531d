// CHAR: the character with a code from 0 to 255; NULL outside that range.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class TWZ : Xm {
		public TWZ() : base("CHAR", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			int code = M.GetValueAsInt(args[0], 0);
			if (code < 0 || code > 255) {
				return null;
			}
			return ((char)code).ToString();
		}
	}
}
