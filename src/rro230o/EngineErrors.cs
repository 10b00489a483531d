// EngineErrors: builds the engine's error messages.
using System;
using System.Globalization;

namespace rro230o {
	static partial class EngineErrors {
		/// <summary>The error a module raises.</summary>
		public static Exception Create(string module, string message) { return new OperationException(module, message); }

		public static string Format(string format, object[] args) { return string.Format(CultureInfo.InvariantCulture, format, args); }
	}
}
