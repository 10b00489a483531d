// PathListener: the content listener the feed ops hand to ContentLoader: it parses the characters with the project's
// XmlTextParser and reports each element's path (as "/a/b"), attributes and text to the op.
using System;
using System.Collections.Generic;
using System.Text;
using App.Cryptography;

namespace rro230o {
	abstract class PathListener : IContentListener, IDocumentSink {
		private XmlTextParser parser;
		private readonly List<string> path = new List<string>();
		private readonly List<StringBuilder> texts = new List<StringBuilder>();
		/// <summary>Set once the op has all it wants: the rest of the content is ignored.</summary>
		protected bool stopped;

		protected PathListener() { Begin(); }

		/// <summary>An element starts: its path and its attributes.</summary>
		protected abstract void Start(string elementPath, IList<KeyValuePair<string, string>> attributes);

		/// <summary>An element ends, with the text directly inside it.</summary>
		protected abstract void End(string elementPath, string text);

		private string Current() { return "/" + string.Join("/", path); }

		public void Begin() {
			parser = new XmlTextParser(this, null);
			parser.ApplyOption(new ConfigRequest("StringProcessingOptions=1"));
			parser.ApplyOption(new ConfigRequest("CacheContent=false"));
			path.Clear();
			texts.Clear();
		}

		public void Write(char[] buffer) { Write(buffer, 0, buffer.Length); }

		public void Write(char[] buffer, int start, int count) {
			if (!stopped) parser.AppendChars(buffer, start, count);
		}

		public void Finish() { }

		public void WriteText(string content) {
			if (!stopped) parser.AppendText(content);
		}

		public void Flush() {
			if (!stopped) parser.FinishParsing();
		}

		/// <summary>The content is parsed as XML whatever type the server declares.</summary>
		public void SetContentType(string contentType) { }

		void IDocumentSink.OnStartElement(string namespaceUri, string localName, string qualifiedName, bool empty) {
			if (stopped) return;
			path.Add(qualifiedName);
			texts.Add(new StringBuilder());
			List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();
			foreach (object each in parser.GetAttributes()) {
				AttributeInfo attribute = (AttributeInfo)each;
				if (attribute.Name != "xmlns" && !attribute.Name.StartsWith("xmlns:")) attributes.Add(new KeyValuePair<string, string>(attribute.Name, attribute.Value));
			}
			Start(Current(), attributes);
		}

		void IDocumentSink.OnEndElement(string namespaceUri, string localName, string qualifiedName, bool empty) {
			if (stopped || path.Count == 0) return;
			string elementPath = Current();
			string text = texts[texts.Count - 1].ToString().Trim();
			path.RemoveAt(path.Count - 1);
			texts.RemoveAt(texts.Count - 1);
			End(elementPath, text);
		}

		void IDocumentSink.OnText(string text) { Append(text); }
		void IDocumentSink.OnWhitespace(string text) { Append(text); }
		void IDocumentSink.OnCData(string keyword, string text) { if (keyword == "CDATA") Append(text); }

		private void Append(string text) {
			if (texts.Count > 0) texts[texts.Count - 1].Append(text);
		}

		void IDocumentSink.OnComment(string text) { }
		void IDocumentSink.OnDirective(string text) { }
		void IDocumentSink.OnXmlDeclaration(string text) { }
		void IDocumentSink.OnNamespaceDeclared(string prefix, string uri) { }
		void IDocumentSink.OnNamespaceEnd(string uri) { }
		void IDocumentSink.OnEvalEntity(string name, string[] expansion) { }
		void IDocumentSink.OnError(int code, string message) { }
	}
}
