// PathListener: the content listener the feed ops hand to KiX: it parses the characters with the project's
// XmlTextParser and reports each element's path (as "/a/b"), attributes and text to the op.
using System;
using System.Collections.Generic;
using System.Text;
using App.Cryptography;

namespace rro230o {
	abstract class PathListener : nU, IDocumentSink {
		private XmlTextParser parser;
		private readonly List<string> path = new List<string>();
		private readonly List<StringBuilder> texts = new List<StringBuilder>();
		/// <summary>Set once the op has all it wants: the rest of the content is ignored.</summary>
		protected bool stopped;

		protected PathListener() { h(); }

		/// <summary>An element starts: its path and its attributes.</summary>
		protected abstract void Start(string elementPath, IList<KeyValuePair<string, string>> attributes);

		/// <summary>An element ends, with the text directly inside it.</summary>
		protected abstract void End(string elementPath, string text);

		private string Current() { return "/" + string.Join("/", path); }

		public void h() {
			parser = new XmlTextParser(this, null);
			parser.ApplyOption(new ConfigRequest("StringProcessingOptions=1"));
			parser.ApplyOption(new ConfigRequest("CacheContent=false"));
			path.Clear();
			texts.Clear();
		}

		public void wy(char[] buffer) { P(buffer, 0, buffer.Length); }

		public void P(char[] buffer, int start, int count) {
			if (!stopped) parser.AppendChars(buffer, start, count);
		}

		public void m() { }

		public void E(string content) {
			if (!stopped) parser.WriteText(content);
		}

		public void P() {
			if (!stopped) parser.FinishParsing();
		}

		/// <summary>The content is parsed as XML whatever type the server declares.</summary>
		public void v(string contentType) { }

		void IDocumentSink.i(string namespaceUri, string localName, string qualifiedName, bool empty) {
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

		void IDocumentSink.F(string namespaceUri, string localName, string qualifiedName, bool empty) {
			if (stopped || path.Count == 0) return;
			string elementPath = Current();
			string text = texts[texts.Count - 1].ToString().Trim();
			path.RemoveAt(path.Count - 1);
			texts.RemoveAt(texts.Count - 1);
			End(elementPath, text);
		}

		void IDocumentSink.X(string text) { Append(text); }
		void IDocumentSink.K(string text) { Append(text); }
		void IDocumentSink.I(string keyword, string text) { if (keyword == "CDATA") Append(text); }

		private void Append(string text) {
			if (texts.Count > 0) texts[texts.Count - 1].Append(text);
		}

		void IDocumentSink.s(string text) { }
		void IDocumentSink.h(string text) { }
		void IDocumentSink.B(string text) { }
		void IDocumentSink.l(string prefix, string uri) { }
		void IDocumentSink.L(string uri) { }
		void IDocumentSink.O(string name, string[] expansion) { }
		void IDocumentSink.u(int code, string message) { }
	}
}
