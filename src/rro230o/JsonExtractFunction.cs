// JSON_EXTRACT(json, path): the value at a $-path of a JSON text; text unquoted, objects and arrays (or several matches) as JSON.
namespace rro230o {
	using System;
	using System.Collections.Generic;
	using EvdeFen.Sql;

	class JsonExtractFunction : ScalarFunction {
		public JsonExtractFunction() : base("JSON_EXTRACT", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			List<object> values = JsonText.Select(JsonText.Parse(ValueConverter.GetValueAsString(args[0], "")), ValueConverter.GetValueAsString(args[1], "$"));
			if (values.Count != 1) {
				return values.Count == 0 ? null : JsonText.Write(values);
			}
			object value = values[0];
			return value == null ? null : value is string ? (string)value : JsonText.Write(value);
		}
	}
}
