// LTRIM: text without leading spaces (or the characters given as second argument).
namespace rro230o {
	class LTrimFunction : TrimFunction {
		public LTrimFunction() : base("LTRIM") { }

		protected override string Cut(string text, char[] characters) { return text.TrimStart(characters); }
	}
}
