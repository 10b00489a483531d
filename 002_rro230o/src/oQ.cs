// oQ: builds the engine's error messages.
using System.Globalization;

namespace rro230o {
	static partial class oQ {
		public static string E(string format, object[] args) { return string.Format(CultureInfo.InvariantCulture, format, args); }
	}
}
