// Receiver of XmlTextParser's events; attributes of a start tag are read with GetAttributes() inside OnStartElement().
namespace App.Cryptography {
	interface IDocumentSink {
		void OnText(string text); // character data, possibly in several pieces
		void OnWhitespace(string text); // whitespace around markup
		void OnComment(string text); // comment
		void OnCData(string keyword, string text); // "<![keyword[text]]>", keyword "CDATA" for CDATA sections
		void OnDirective(string text); // directive such as DOCTYPE
		void OnXmlDeclaration(string text); // XML declaration or processing instruction
		void OnStartElement(string namespaceUri, string localName, string qualifiedName, bool empty); // start tag
		void OnEndElement(string namespaceUri, string localName, string qualifiedName, bool empty); // end tag
		void OnNamespaceDeclared(string prefix, string uri); // namespace declared
		void OnNamespaceEnd(string uri); // namespace scope ends
		void OnEvalEntity(string name, string[] expansion); // entity: expansion[0] may be replaced
		void OnError(int code, string message); // recoverable error
	}
}
