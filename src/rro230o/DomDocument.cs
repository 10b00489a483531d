// The DOM of the DOMSearch/DOMGet ops: DomDocument, a document parsed by the project's XmlTextParser with a cursor;
// DomHandles, the open documents by handle; DomXPath, the element paths an xpath matches.
using System;
using System.Collections.Generic;
using App.Cryptography;

namespace rro230o {
	class DomDocument {
		private readonly string source;
		internal readonly XmlTextParser Parser;

		/// <summary>Parses the uri's content (kind 1) or the text (kind 3) into a tree, through the feed transfer.</summary>
		internal DomDocument(int kind, string source, OperationContext context) {
			this.source = source;
			Parser = new XmlTextParser(null, null);
			Parser.SetBuildDom(true);
			AttributeItem input = new AttributeItem();
			input.Set(kind == 1 ? "uri" : "text", source);
			input.Set("filelocation", context.GetInput("filelocation"));
			new Loader(this).LoadContent(context.Child(input, null));
			Parser.SelectPath("/" + Parser.RootNode.Name.FullName);
		}

		/// <summary>Whether the document was loaded from this uri or text.</summary>
		public bool IsLoadedFrom(string from) { return source == from; }

		/// <summary>The cursor's path.</summary>
		public string GetCursorPath() { return Parser.CurrentNode == null ? "/" : Parser.CurrentNode.GetPath(); }

		/// <summary>Moves the cursor to the element a path names.</summary>
		public void MoveCursor(string path) { Parser.SelectPath(path); }

		/// <summary>The name of the element at the cursor.</summary>
		public string GetCursorName() { return Parser.CurrentNode == null ? "" : Parser.CurrentNode.Name.FullName; }

		private sealed class Loader : ContentLoader, IContentListener {
			private readonly DomDocument document;
			internal Loader(DomDocument document) { this.document = document; Listener = this; }
			public void Write(char[] buffer) { document.Parser.AppendChars(buffer, 0, buffer.Length); }
			public void Write(char[] buffer, int start, int count) { document.Parser.AppendChars(buffer, start, count); }
			public void Begin() { }
			public void Finish() { }
			public void WriteText(string content) { document.Parser.AppendText(content); }
			public void Flush() { document.Parser.FinishParsing(); }
			public void SetContentType(string contentType) { }
		}
	}

	static class DomHandles {
		private static readonly Dictionary<string, DomDocument> documents = new Dictionary<string, DomDocument>();
		private static int opened;

		/// <summary>The document of a handle; without a handle, the one the enclosing DOMSearch hands over.</summary>
		public static DomDocument Get(OperationContext context, string handle) {
			DomDocument document;
			if (EngineUtil.IsEmpty(handle)) document = (DomDocument)context.GetVariable("_xml");
			else lock (documents) documents.TryGetValue(handle, out document);
			if (document == null) throw new OperationException("DOM", EngineUtil.IsEmpty(handle) ? "No XML document is open: run DOMGet inside DOMSearch or give a handle." : "Invalid handle: " + handle);
			return document;
		}

		/// <summary>Opens a document from a uri (kind 1) or text (kind 3) and returns its handle.</summary>
		public static string Open(int kind, string source, string schemaFile, OperationContext context) {
			DomDocument document = new DomDocument(kind, source, context);
			lock (documents) {
				string handle = "xml" + (++opened);
				documents[handle] = document;
				return handle;
			}
		}

		public static void Close(string handle) {
			lock (documents) documents.Remove(handle);
		}

		/// <summary>The text of the element (or "path@attribute") a path names, from the cursor; null when nothing matches.</summary>
		public static string GetText(DomDocument document, string xpath) {
			int at = xpath.LastIndexOf('@');
			string elementPath = at < 0 ? xpath : xpath.Substring(0, at).TrimEnd('/');
			ElementNode node = elementPath == "" ? document.Parser.CurrentNode : document.Parser.ResolvePath(elementPath);
			if (node == null) return null;
			if (at < 0) return node.Text.Trim();
			if (node.Attributes != null)
				foreach (AttributeInfo attribute in node.Attributes)
					if (attribute.Name == xpath.Substring(at + 1)) return attribute.Value;
			return null;
		}
	}

	static class DomXPath {
		/// <summary>
		/// The absolute paths of the elements an xpath matches: every element at each step (or the n-th
		/// with name[n]), from the root or the cursor; recursing also matches at any depth below.
		/// </summary>
		public static IndexedList<string> FindPaths(DomDocument document, string xpath, bool recurse) {
			List<ElementNode> nodes = new List<ElementNode>();
			ElementNode start = xpath.StartsWith("/") ? null : document.Parser.CurrentNode;
			string[] steps = xpath.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			Match(start == null ? new List<ElementNode> { document.Parser.RootNode } : new List<ElementNode>(Children(start)), steps, 0, recurse, nodes, start == null);
			IndexedList<string> paths = new IndexedList<string>();
			foreach (ElementNode node in nodes) paths.Add(node.GetPath());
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
				if (name != "*" && node.Name.FullName != name) {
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
