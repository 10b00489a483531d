// XML_EXTRACT(xml, xpath): the text of the nodes an XPath selects (space-separated), or the value of an XPath expression.
namespace rro230o {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;
	using System.Xml.XPath;
	using EvdeFen.Sql;

	class Tjm : Xm {
		public Tjm() : base("XML_EXTRACT", 16, 2, 2) { }

		public override object Evaluate(FunctionEvaluationContext context, object[] args) {
			I(args);
			if (q(args[0]) || q(args[1])) {
				return null;
			}
			XPathNavigator document;
			try {
				document = new XPathDocument(new StringReader(M.GetValueAsString(args[0], ""))).CreateNavigator();
			} catch (XmlException e) {
				throw TmD.N("Function", TmD.J("The value is not valid XML: {0}", new object[] { e.Message }), new object[0]);
			}
			XmlNamespaceManager namespaces = new XmlNamespaceManager(document.NameTable);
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
				result = document.Evaluate(M.GetValueAsString(args[1], ""), namespaces);
			} catch (XPathException e) {
				throw TmD.N("Function", TmD.J("Invalid XPath: {0}", new object[] { e.Message }), new object[0]);
			}
			XPathNodeIterator nodes = result as XPathNodeIterator;
			if (nodes == null) {
				return M.GetValueAsString(result, null);
			}
			List<string> values = new List<string>();
			while (nodes.MoveNext()) {
				values.Add(nodes.Current.Value);
			}
			return values.Count == 0 ? null : string.Join(" ", values.ToArray());
		}
	}
}
