// Growable character buffer with fluent appends (a StringBuilder under the library's names).
namespace App.Cryptography {
	sealed partial class CharBuffer {
		/// <summary>
		/// The StringBuilder that holds the text; each member forwards to it.
		/// </summary>
		readonly System.Text.StringBuilder text;
		public CharBuffer() {
			text = new System.Text.StringBuilder();
		}
		public CharBuffer(int capacity) {
			// The capacity only sizes the first allocation; appends still grow the buffer past it.
			text = new System.Text.StringBuilder(capacity);
		}
		/// <summary>
		/// Returns this so calls chain, as in Append("a").Append('b').
		/// </summary>
		internal CharBuffer Append(string value) {
			text.Append(value);
			return this;
		}
		internal CharBuffer Append(char value) {
			text.Append(value);
			return this;
		}
		internal string GetText() {
			return text.ToString();
		}
		internal int GetLength() {
			return text.Length;
		}
		/// <summary>
		/// A shorter length drops trailing characters and a longer one pads with '\0'; a negative
		/// length throws.
		/// </summary>
		internal void SetLength(int length) {
			text.Length = length;
		}
	}
}
