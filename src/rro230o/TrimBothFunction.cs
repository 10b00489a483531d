// TRIM: text without leading and trailing spaces (or the characters given as second argument).
namespace rro230o {
	class TrimBothFunction : TrimFunction {
		public TrimBothFunction() : base("TRIM") { }

		protected override string Cut(string text, char[] characters) { return text.Trim(characters); }
	}

	/// <summary>LTRIM, RTRIM and TRIM: text [, characters]; NULL in, NULL out.</summary>
	abstract class TrimFunction : ScalarFunction {
		protected TrimFunction(string name) : base(name, 16, 1, 2) { }

		protected abstract string Cut(string text, char[] characters);

		public override object Evaluate(EvdeFen.Sql.FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0])) {
				return null;
			}
			string characters = args.Length > 1 ? ValueConverter.GetValueAsString(args[1], null) : " ";
			if (characters == null) {
				return null;
			}
			return Cut(ValueConverter.GetValueAsString(args[0], ""), characters.ToCharArray());
		}
	}
}
