// YW members used by the SQL functions (merged into the static partial class YW).
using System;

namespace rro230o {
	static partial class YW {
		/// <summary>The line separator put into multi-line messages.</summary>
		public static string atg = Environment.NewLine;

		/// <summary>The message of an error, falling back to its type name.</summary>
		public static string TL(Exception e) { return string.IsNullOrEmpty(e.Message) ? e.GetType().Name : e.Message; }
	}
}
