// OperationException: an error raised by an operation, naming the operation; TransferException: an error of the feed transfer.
using System;

namespace rro230o {
	class OperationException : Exception {
		public OperationException(string operation, string message) : this(operation, message, null) { }
		public OperationException(string operation, string message, Exception inner)
			: base(string.IsNullOrEmpty(operation) ? message : operation + ": " + message, inner) { }
	}

	class TransferException : OperationException {
		public TransferException(string message) : base("", message) { }
		public TransferException(Exception cause) : base("", cause.Message, cause) { }
	}
}
