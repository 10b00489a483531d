// XML_EXTRACT(xml, xpath): the text of the nodes an XPath selects (space-separated), or the value of an XPath expression.
namespace rro230o {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;
	using System.Xml.XPath;
	using EvdeFen.Sql;

	class XmlExtractFunction : ScalarFunction {
		public XmlExtractFunction() : base("XML_EXTRACT", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			CheckArgumentCount(args);
			if (IsNull(args[0]) || IsNull(args[1])) {
				return null;
			}
			XPathNavigator document;
			try {
				// Malformed XML is reported as a function error that carries the parser's message.
				document = new XPathDocument(new StringReader(ValueConverter.GetValueAsString(args[0], ""))).CreateNavigator();
			} catch (XmlException e) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("The value is not valid XML: {0}", new object[] { e.Message }), new object[0]);
			}
			XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
			// Prefixes declared in scope on the root element, except the default namespace and
			// xml, are registered so the XPath can use them. Elements in a default namespace
			// cannot be matched by unprefixed names.
			XPathNavigator root = document.SelectSingleNode("/*");
			if (root != null) {
				foreach (KeyValuePair<string, string> ns in root.GetNamespacesInScope(XmlNamespaceScope.All)) {
					if (ns.Key.Length > 0 && ns.Key != "xml") {
						namespaces.AddNamespace(ns.Key, ns.Value);
					}
				}
			}
			object result;
			try {
				result = document.Evaluate(ValueConverter.GetValueAsString(args[1], ""), namespaces);
			} catch (XPathException e) {
				throw FunctionErrors.Create("Function", FunctionErrors.Format("Invalid XPath: {0}", new object[] { e.Message }), new object[0]);
			}
			// A number, boolean or string result is returned as text through ValueConverter; for
			// example, count(//a) giving 2.0 becomes "2".
			XPathNodeIterator nodes = result as XPathNodeIterator;
			if (nodes == null) {
				return ValueConverter.GetValueAsString(result, null);
			}
			List<string> values = new List<string>();
			while (nodes.MoveNext()) {
				values.Add(nodes.Current.Value);
			}
			// Node values are joined with single spaces. A selection that matches no nodes gives
			// NULL, not empty text.
			return values.Count == 0 ? null : string.Join(" ", values.ToArray());
		}
	}
}
