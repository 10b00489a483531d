// Regular expression (AttributePattern) and the walk over its matches in one text (CipherInfo).
namespace App.Cryptography {
	sealed partial class AttributePattern {
		readonly System.Text.RegularExpressions.Regex regex;
		public AttributePattern(string pattern) {
			regex = new System.Text.RegularExpressions.Regex(pattern);
		}
		internal CipherInfo M(string text) {
			return new CipherInfo(regex.Match(text));
		}
	}
	sealed partial class CipherInfo {
		System.Text.RegularExpressions.Match match;
		internal CipherInfo(System.Text.RegularExpressions.Match match) {
			this.match = match;
		}
		/// <summary>Whether the current match succeeded.</summary>
		internal bool M() {
			return match.Success;
		}
		internal string O(int group) {
			return match.Groups[group].Value;
		}
		/// <summary>Moves to the next match; false when there is none.</summary>
		internal bool x() {
			match = match.NextMatch();
			return match.Success;
		}
	}
}
