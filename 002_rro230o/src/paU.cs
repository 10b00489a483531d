// paU: a text builder with chainable appends.
using System.Globalization;
using System.Text;

namespace rro230o {
	class paU {
		private readonly StringBuilder text = new StringBuilder();

		public paU Fi(string value) { text.Append(value); return this; }
		public paU Fi(char value) { text.Append(value); return this; }
		public paU Fi(int value) { text.Append(value.ToString(CultureInfo.InvariantCulture)); return this; }

		public override string ToString() { return text.ToString(); }
	}
}
