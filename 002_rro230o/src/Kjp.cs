// The DOM of the DOMSearch/DOMGet ops: Kjp, a document parsed by the project's XmlTextParser with a cursor;
// KjY, the open documents by handle; KjH, the element paths an xpath matches.
using System;
using System.Collections.Generic;
using App.Cryptography;

namespace rro230o {
	class Kjp {
		private readonly string source;
		internal readonly XmlTextParser Parser;

		/// <summary>Parses the uri's content (kind 1) or the text (kind 3) into a tree, through the feed transfer.</summary>
		internal Kjp(int kind, string source, pCS context) {
			this.source = source;
			Parser = new XmlTextParser(null, null);
			Parser.SetFragmentMode(true);
			pWg input = new pWg();
			input.cD(kind == 1 ? "uri" : "text", source);
			input.cD("filelocation", context.OD("filelocation"));
			new Loader(this).Load(context.Child(input, null));
			Parser.SelectPath("/" + Parser.RootNode.Name.O);
		}

		/// <summary>Whether the document was loaded from this uri or text.</summary>
		public bool nD(string from) { return source == from; }

		/// <summary>The cursor's path.</summary>
		public string na() { return Parser.CurrentNode == null ? "/" : Parser.CurrentNode.y(); }

		/// <summary>Moves the cursor to the element a path names.</summary>
		public void nV(string path) { Parser.SelectPath(path); }

		/// <summary>The name of the element at the cursor.</summary>
		public string nc() { return Parser.CurrentNode == null ? "" : Parser.CurrentNode.Name.O; }

		private sealed class Loader : KiX, nU {
			private readonly Kjp document;
			internal Loader(Kjp document) { this.document = document; x = this; }
			internal void Load(pCS context) { J(context); }
			public void wy(char[] buffer) { document.Parser.AppendChars(buffer, 0, buffer.Length); }
			public void P(char[] buffer, int start, int count) { document.Parser.AppendChars(buffer, start, count); }
			public void h() { }
			public void m() { }
			public void E(string content) { document.Parser.WriteText(content); }
			public void P() { document.Parser.FinishParsing(); }
			public void v(string contentType) { }
		}
	}

	static class KjY {
		private static readonly Dictionary<string, Kjp> documents = new Dictionary<string, Kjp>();
		private static int opened;

		/// <summary>The document of a handle; without a handle, the one the enclosing DOMSearch hands over.</summary>
		public static Kjp I(pCS context, string handle) {
			Kjp document;
			if (YW.Lv(handle)) document = (Kjp)context.Uw("_xml");
			else lock (documents) documents.TryGetValue(handle, out document);
			if (document == null) throw new Vf("DOM", YW.Lv(handle) ? "No XML document is open: run DOMGet inside DOMSearch or give a handle." : "Invalid handle: " + handle);
			return document;
		}

		/// <summary>Opens a document from a uri (kind 1) or text (kind 3) and returns its handle.</summary>
		public static string o(int kind, string source, string schemaFile, pCS context) {
			Kjp document = new Kjp(kind, source, context);
			lock (documents) {
				string handle = "xml" + (++opened);
				documents[handle] = document;
				return handle;
			}
		}

		public static void R(string handle) {
			lock (documents) documents.Remove(handle);
		}

		/// <summary>The text of the element (or "path@attribute") a path names, from the cursor; null when nothing matches.</summary>
		public static string d(Kjp document, string xpath) {
			int at = xpath.LastIndexOf('@');
			string elementPath = at < 0 ? xpath : xpath.Substring(0, at).TrimEnd('/');
			ElementNode node = elementPath == "" ? document.Parser.CurrentNode : document.Parser.ResolvePath(elementPath);
			if (node == null) return null;
			if (at < 0) return node.X.Trim();
			if (node.bfg != null)
				foreach (AttributeInfo attribute in node.bfg)
					if (attribute.Name == xpath.Substring(at + 1)) return attribute.Value;
			return null;
		}
	}

	static class KjH {
		/// <summary>
		/// The absolute paths of the elements an xpath matches: every element at each step (or the n-th
		/// with name[n]), from the root or the cursor; recursing also matches at any depth below.
		/// </summary>
		public static pmE<string> u(Kjp document, string xpath, bool recurse) {
			List<ElementNode> nodes = new List<ElementNode>();
			ElementNode start = xpath.StartsWith("/") ? null : document.Parser.CurrentNode;
			string[] steps = xpath.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			Match(start == null ? new List<ElementNode> { document.Parser.RootNode } : new List<ElementNode>(Children(start)), steps, 0, recurse, nodes, start == null);
			pmE<string> paths = new pmE<string>();
			foreach (ElementNode node in nodes) paths.Add(node.y());
			return paths;
		}

		private static IEnumerable<ElementNode> Children(ElementNode node) {
			foreach (object child in node.Children) yield return (ElementNode)child;
		}

		private static void Match(List<ElementNode> candidates, string[] steps, int step, bool recurse, List<ElementNode> found, bool rootStep) {
			if (step == steps.Length) return;
			string name = steps[step];
			int index = 0, bracket = name.IndexOf('[');
			if (bracket > 0) {
				int.TryParse(name.Substring(bracket + 1).TrimEnd(']'), out index);
				name = name.Substring(0, bracket);
			}
			int count = 0;
			foreach (ElementNode node in candidates) {
				if (name != "*" && node.Name.O != name) {
					if (recurse && !rootStep) Match(new List<ElementNode>(Children(node)), steps, step, true, found, false);
					continue;
				}
				if (index > 0 && ++count != index) continue;
				if (step == steps.Length - 1) found.Add(node);
				else Match(new List<ElementNode>(Children(node)), steps, step + 1, recurse, found, false);
			}
		}
	}
}
