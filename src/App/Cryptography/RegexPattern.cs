// Regular expression (RegexPattern) and the walk over its matches in one text (RegexMatch).
namespace App.Cryptography {
	sealed partial class RegexPattern {
		readonly System.Text.RegularExpressions.Regex regex;
		public RegexPattern(string pattern) {
			regex = new System.Text.RegularExpressions.Regex(pattern);
		}
		internal RegexMatch Match(string text) {
			return new RegexMatch(regex.Match(text));
		}
	}
	sealed partial class RegexMatch {
		System.Text.RegularExpressions.Match match;
		internal RegexMatch(System.Text.RegularExpressions.Match match) {
			this.match = match;
		}
		/// <summary>Whether the current match succeeded.</summary>
		internal bool Succeeded() {
			return match.Success;
		}
		internal string GroupValue(int group) {
			return match.Groups[group].Value;
		}
		/// <summary>Moves to the next match; false when there is none.</summary>
		internal bool NextMatch() {
			match = match.NextMatch();
			return match.Success;
		}
	}
}
