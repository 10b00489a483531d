// XML names: an element or attribute name split into prefix, local name and namespace URI, and a parsed attribute.
namespace App.Cryptography {
	sealed class QualifiedName {
		internal string Prefix; // prefix
		internal string LocalName; // local name
		internal string NamespaceUri; // namespace URI
		internal string FullName; // name as written
		public QualifiedName(string name) : this("", name, "", name) {
		}
		public QualifiedName(string prefix, string localName, string namespaceUri, string name) {
			Prefix = prefix;
			LocalName = localName;
			NamespaceUri = namespaceUri;
			FullName = name;
		}
	}
	sealed class AttributeInfo {
		public readonly string Name;
		public string NamespaceUri;
		public readonly string Prefix;
		public readonly string Value;
		public AttributeInfo(string name, string namespaceUri, string prefix, string value) {
			Name = name;
			NamespaceUri = namespaceUri;
			Prefix = prefix;
			Value = value;
		}
		internal string GetPrefix() {
			return Prefix;
		}
		internal void SetNamespaceUri(string namespaceUri) {
			NamespaceUri = namespaceUri;
		}
	}
}
