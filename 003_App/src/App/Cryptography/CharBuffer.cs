// Growable character buffer with fluent appends (a StringBuilder under the library's names).
namespace App.Cryptography {
	sealed partial class CharBuffer {
		readonly System.Text.StringBuilder text;
		public CharBuffer() {
			text = new System.Text.StringBuilder();
		}
		public CharBuffer(int capacity) {
			text = new System.Text.StringBuilder(capacity);
		}
		internal CharBuffer Fu(string value) {
			text.Append(value);
			return this;
		}
		internal CharBuffer Fu(char value) {
			text.Append(value);
			return this;
		}
		internal string g() {
			return text.ToString();
		}
		internal int y() {
			return text.Length;
		}
		internal void y(int length) {
			text.Length = length;
		}
	}
}
