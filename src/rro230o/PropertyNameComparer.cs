// PropertyNameComparer: the comparison that property names are matched with, ordinal and ignoring case.
using System;

namespace rro230o {
	static class PropertyNameComparer {
		public static int Compare(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
	}
}
