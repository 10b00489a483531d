// The library's exception: a numeric error code with a message.
namespace App.Cryptography {
	partial class ErrorCodeException : System.Exception {
		readonly int code;
		public ErrorCodeException(int code, string message) : base(message) {
			this.code = code;
		}
		public ErrorCodeException(System.Exception inner, int code, string message) : base(message, inner) {
			this.code = code;
		}
		/// <summary>Wraps another error, keeping its code when it has one.</summary>
		public ErrorCodeException(System.Exception inner) : this(inner, inner is ErrorCodeException ? ((ErrorCodeException)inner).code : 0, inner.Message) {
		}
		public int GetErrorCode() {
			return code;
		}
		public static string MessageOf(System.Exception ex) {
			return ex == null ? "" : ex.Message;
		}
	}
}
