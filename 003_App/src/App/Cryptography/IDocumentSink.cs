// Receiver of XmlTextParser's events; attributes of a start tag are read with GetAttributes() inside i().
namespace App.Cryptography {
	interface IDocumentSink {
		void X(string text); // character data, possibly in several pieces
		void K(string text); // whitespace around markup, or a raw entity reference
		void s(string text); // comment
		void I(string keyword, string text); // "<![keyword[text]]>", keyword "CDATA" for CDATA sections
		void h(string text); // directive such as DOCTYPE
		void B(string text); // XML declaration or processing instruction
		void i(string namespaceUri, string localName, string qualifiedName, bool empty); // start tag
		void F(string namespaceUri, string localName, string qualifiedName, bool empty); // end tag
		void l(string prefix, string uri); // namespace declared
		void L(string uri); // namespace scope ends
		void O(string name, string[] expansion); // entity: expansion[0] may be replaced
		void u(int code, string message); // recoverable error
	}
}
