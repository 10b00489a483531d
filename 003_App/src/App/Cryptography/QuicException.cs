// The library's exception: a numeric error code with a message.
namespace App.Cryptography {
	partial class QuicException : System.Exception {
		readonly int code;
		public QuicException(int code, string message) : base(message) {
			this.code = code;
		}
		public QuicException(System.Exception inner, int code, string message) : base(message, inner) {
			this.code = code;
		}
		/// <summary>Wraps another error, keeping its code when it has one.</summary>
		public QuicException(System.Exception inner) : this(inner, inner is QuicException ? ((QuicException)inner).code : 0, inner.Message) {
		}
		public int M() {
			return code;
		}
		public static string L(System.Exception ex) {
			return ex == null ? "" : ex.Message;
		}
	}
}
