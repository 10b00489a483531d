// XML names: an element or attribute name split into prefix, local name and namespace URI, and a parsed attribute.
namespace App.Cryptography {
	sealed class QualifiedName {
		internal string X; // prefix
		internal string C; // local name
		internal string k; // namespace URI
		internal string O; // name as written
		public QualifiedName(string name) : this("", name, "", name) {
		}
		public QualifiedName(string prefix, string localName, string namespaceUri, string name) {
			X = prefix;
			C = localName;
			k = namespaceUri;
			O = name;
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
		internal string D() {
			return Prefix;
		}
		internal void J(string namespaceUri) {
			NamespaceUri = namespaceUri;
		}
	}
}
