// XML_ESCAPE: text with & < > " and ' replaced by XML entities.
namespace rro230o {
	using System;
	using System.Security;
	using EvdeFen.Sql;

	class TjX : Xm {
		public TjX() : base("XML_ESCAPE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0])) {
				return null;
			}
			return SecurityElement.Escape(M.GetValueAsString(args[0], ""));
		}
	}
}
