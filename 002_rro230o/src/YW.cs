// YW: the engine's static string and file helpers.
using System;

namespace rro230o {
	static partial class YW {
		/// <summary>True when the text is null or empty.</summary>
		public static bool Lv(string s) { return string.IsNullOrEmpty(s); }

		/// <summary>The key a property is looked up under in a property map.</summary>
		public static string hd(string name) { return name.ToLowerInvariant(); }

		/// <summary>The key a property is stored under in a property map.</summary>
		public static string hz(string name) { return hd(name); }
	}
}
