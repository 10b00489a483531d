// QUOTENAME(name [, quote]): a name quoted with [] (or the quote character given), the closing quote doubled inside.
namespace rro230o {
	using System;
	using EvdeFen.Sql;

	class QuoteNameFunction : ScalarFunction {
		private const string pairs = "[]()<>{}''\"\"``";

		public QuoteNameFunction() : base("QUOTENAME", 16, 1, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string name = ValueConverter.GetValueAsString(args[0], "");
			string quote = args.Length > 1 ? ValueConverter.GetValueAsString(args[1], null) : "[";
			// A null or empty quote argument, or a first character not found in pairs, gives -1
			// here and so a null result.
			int kind = quote == null || quote.Length == 0 ? -1 : pairs.IndexOf(quote[0]);
			if (kind < 0 || name.Length > 128) {
				return null;
			}
			// Rounds down to the even index of the opening character, so "]" (index 1) and "["
			// both pick the [] pair; name a]b then yields [a]]b].
			kind -= kind % 2;
			string close = pairs[kind + 1].ToString();
			return pairs[kind] + name.Replace(close, close + close) + close;
		}
	}
}
