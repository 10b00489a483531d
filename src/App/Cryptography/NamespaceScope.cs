// Stack of namespace scopes, one per open element, with prefix lookup from the innermost scope out.
namespace App.Cryptography {
	sealed class NamespaceDeclaration {
		internal readonly string Uri;
		internal readonly string Prefix;
		public NamespaceDeclaration(string uri, string prefix) {
			Uri = uri;
			Prefix = prefix;
		}
		internal string GetUri() {
			return Uri;
		}
	}
	sealed class NamespaceScope {
		readonly System.Collections.Generic.List<System.Collections.Generic.List<NamespaceDeclaration>> scopes = new System.Collections.Generic.List<System.Collections.Generic.List<NamespaceDeclaration>>();
		public NamespaceScope() {
			Reset();
		}
		/// <summary>Back to the document scope, where only the empty, xml and xmlns prefixes are bound.</summary>
		internal void Reset() {
			scopes.Clear();
			scopes.Add(new System.Collections.Generic.List<NamespaceDeclaration> {
				new NamespaceDeclaration("", ""),
				new NamespaceDeclaration("http://www.w3.org/XML/1998/namespace", "xml"),
				new NamespaceDeclaration("http://www.w3.org/2000/xmlns/", "xmlns")});
		}
		internal void PushScope() {
			scopes.Add(new System.Collections.Generic.List<NamespaceDeclaration>());
		}
		internal void PopScope() {
			if (scopes.Count > 1)
				scopes.RemoveAt(scopes.Count - 1);
		}
		internal void Declare(NamespaceDeclaration declaration) {
			scopes[scopes.Count - 1].Add(declaration);
		}
		internal NamespaceDeclaration Lookup(string prefix) {
			for (int scope = scopes.Count - 1; scope >= 0; --scope) {
				var declarations = scopes[scope];
				for (int i = declarations.Count - 1; i >= 0; --i)
					if (declarations[i].Prefix == prefix)
						return declarations[i];
			}
			return null;
		}
		/// <summary>Declarations made in the innermost element scope; none at document level.</summary>
		internal System.Collections.Generic.IList<NamespaceDeclaration> InnermostDeclarations() {
			return scopes.Count > 1 ? scopes[scopes.Count - 1] : null;
		}
	}
}
