// TextBuilder: a text builder with chainable appends.
using System.Globalization;
using System.Text;

namespace rro230o {
	/// <summary>
	/// Wraps one StringBuilder. Each Append returns this same instance, so calls can be chained.
	/// </summary>
	class TextBuilder {
		private readonly StringBuilder text = new StringBuilder();

		public TextBuilder Append(string value) { text.Append(value); return this; }
		public TextBuilder Append(char value) { text.Append(value); return this; }
		/// <summary>
		/// Integers are formatted with the invariant culture, so the digits do not depend on the
		/// current culture.
		/// </summary>
		public TextBuilder Append(int value) { text.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }

		public override string ToString() { return text.ToString(); }
	}
}
