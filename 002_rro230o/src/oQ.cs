// oQ: builds the engine's error messages.
using System;
using System.Globalization;

namespace rro230o {
	static partial class oQ {
		/// <summary>The error a module raises.</summary>
		public static Exception p(string module, string message) { return new Vf(module, message); }

		public static string E(string format, object[] args) { return string.Format(CultureInfo.InvariantCulture, format, args); }
	}
}
