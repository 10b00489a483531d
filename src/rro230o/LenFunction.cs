// LEN: the number of characters of a text, trailing spaces not counted.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class LenFunction : ScalarFunction {
		public LenFunction() : base("LEN", 11, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			return ValueConverter.GetValueAsString(args[0], "").TrimEnd(' ').Length;
		}
	}
}
