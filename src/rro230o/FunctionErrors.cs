// FunctionErrors: builds the errors and messages of the SQL functions.
using System;
using System.Globalization;

namespace rro230o {
	static class FunctionErrors {
		public static Exception Create(string category, string message, object[] args) {
			return new OperationException(category, args != null && args.Length > 0 ? Format(message, args) : message);
		}

		public static string Format(string format, object[] args) {
			return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
		}
	}
}
