// RTRIM: text without trailing spaces (or the characters given as second argument).
namespace rro230o {
	class RTrimFunction : TrimFunction {
		public RTrimFunction() : base("RTRIM") { }

		protected override string Cut(string text, char[] characters) { return text.TrimEnd(characters); }
	}
}
