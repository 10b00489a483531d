// XML_ESCAPE: text with & < > " and ' replaced by XML entities.
namespace rro230o {
	using System;
	using System.Security;
	using EvdeFen.Sql;

	class XmlEscapeFunction : ScalarFunction {
		public XmlEscapeFunction() : base("XML_ESCAPE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			// The argument is first turned into text, then SecurityElement.Escape replaces the
			// five XML-special characters with entities.
			return SecurityElement.Escape(ValueConverter.GetValueAsString(args[0], ""));
		}
	}
}
