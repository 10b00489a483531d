// Vf: an error raised by an operation, naming the operation; US: an error of the feed transfer.
using System;

namespace rro230o {
	class Vf : Exception {
		public Vf(string operation, string message) : this(operation, message, null) { }
		public Vf(string operation, string message, Exception inner)
			: base(string.IsNullOrEmpty(operation) ? message : operation + ": " + message, inner) { }
	}

	class US : Vf {
		public US(string message) : base("", message) { }
		public US(Exception cause) : base("", cause.Message, cause) { }
	}
}
