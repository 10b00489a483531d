// SPLIT(text, delimiter [, n]): the n-th (1-based, first by default) part of a text split at a delimiter; NULL past the last part.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class SplitFunction : ScalarFunction {
		public SplitFunction() : base("SPLIT", 16, 2, 3) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			string[] parts = ValueConverter.GetValueAsString(args[0], "").Split(new string[] { ValueConverter.GetValueAsString(args[1], "") }, StringSplitOptions.None);
			int index = args.Length > 2 ? ValueConverter.GetValueAsInt(args[2], 1) : 1;
			return index >= 1 && index <= parts.Length ? parts[index - 1] : null;
		}
	}
}
