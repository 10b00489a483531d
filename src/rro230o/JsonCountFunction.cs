// JSON_COUNT(json [, path]): the number of elements of a JSON array (at a $-path).
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class JsonCountFunction : ScalarFunction {
		public JsonCountFunction() : base("JSON_COUNT", 11, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			return JsonText.Values(ValueConverter.GetValueAsString(args[0], ""), args.Length > 1 ? ValueConverter.GetValueAsString(args[1], "$") : "$").Count;
		}
	}
}
