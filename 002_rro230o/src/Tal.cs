// JSON_ESCAPE: text escaped for use inside a JSON string.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class Tal : Xm {
		public Tal() : base("JSON_ESCAPE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return JsonText.Escape(M.GetValueAsString(args[0], ""));
		}
	}
}
