// TmD: builds the errors and messages of the SQL functions.
using System;
using System.Globalization;

namespace rro230o {
	static class TmD {
		public static Exception N(string category, string message, object[] args) {
			return new Vf(category, args != null && args.Length > 0 ? J(message, args) : message);
		}

		public static string J(string format, object[] args) {
			return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
		}
	}
}
