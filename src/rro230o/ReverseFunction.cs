// REVERSE: a text with its characters in reverse order.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class ReverseFunction : ScalarFunction {
		public ReverseFunction() : base("REVERSE", 16, 1, 1) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			// A NULL argument gives NULL; otherwise the characters are reversed in place, so 'abc'
			// becomes 'cba'.
			char[] chars = ValueConverter.GetValueAsString(args[0], "").ToCharArray();
			Array.Reverse(chars);
			return new string(chars);
		}
	}
}
