// JSON_ESCAPE: text escaped for use inside a JSON string.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class JsonEscapeFunction : ScalarFunction {
		public JsonEscapeFunction() : base("JSON_ESCAPE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			return JsonText.Escape(ValueConverter.GetValueAsString(args[0], ""));
		}
	}
}
