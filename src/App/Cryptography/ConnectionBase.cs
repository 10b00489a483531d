// Base class of the library components: text encoding, option dispatch, error and release hooks.
namespace App.Cryptography {
	abstract partial class ConnectionBase {
		string charset = "utf-8";
		/// <summary>An exception caught in a callback, raised on the caller's thread by ThrowPendingException().</summary>
		protected internal System.Exception PendingException;
		protected ConnectionBase(object owner) {
		}
		/// <summary>Sets the text encoding by name; null or empty means UTF-8.</summary>
		protected internal void SetCharset(string encoding) {
			charset = string.IsNullOrEmpty(encoding) ? "utf-8" : encoding;
		}
		protected internal string GetCharsetName() {
			return charset;
		}
		protected internal void ThrowPendingException() {
			System.Exception pending = PendingException;
			if (pending != null) {
				PendingException = null;
				throw pending;
			}
		}
		/// <summary>The end of the option chain: no class above knew this option.</summary>
		protected internal virtual string ApplyOption(ConfigRequest option) {
			throw new ErrorCodeException(100, "Unknown configuration setting: " + option.Name);
		}
		public virtual void ReleaseReferences(bool disposing) {
			PendingException = null;
		}
		public abstract void OnError(int code, string message);
	}
}
