// CONCAT: the arguments joined as text; NULL arguments count as empty text.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class ConcatFunction : ScalarFunction {
		public ConcatFunction() : base("CONCAT", 16, 2, -1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			TextBuilder result = new TextBuilder();
			foreach (object arg in args) {
				result.Append(ValueConverter.GetValueAsString(arg, ""));
			}
			return result.ToString();
		}
	}
}
