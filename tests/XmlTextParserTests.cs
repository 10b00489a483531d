// Tests of the project's XML parser: incremental sink events and DOM path selection on RSS and ATOM.
using System.Collections.Generic;
using System.Linq;
using App.Cryptography;
using Xunit;

public class XmlTextParserTests
{
	/// <summary>
	/// The RSS text covers an escaped entity, CDATA, a prefixed element and an empty element with
	/// attributes. The Atom text covers a default namespace, a second prefix and xml:lang.
	/// </summary>
	const string Rss = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<rss version=\"2.0\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n<channel>\n<title>News &amp; Views</title>\n"
		+ "<item>\n<title>First</title>\n<link>http://example.com/1?a=1&amp;b=2</link>\n<description><![CDATA[<p>Hello <b>world</b></p>]]></description>\n<dc:creator>Ann</dc:creator>\n</item>\n"
		+ "<item>\n<title>Second</title>\n<enclosure url=\"http://example.com/a.mp3\" length=\"123\" type=\"audio/mpeg\"/>\n</item>\n</channel>\n</rss>\n";
	const string Atom = "<?xml version=\"1.0\"?>\n<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:media=\"http://search.yahoo.com/mrss/\" xml:lang=\"en\">\n<title type=\"text\">Tom &amp; Jerry</title>\n"
		+ "<entry>\n<title>One</title>\n<link rel=\"alternate\" href=\"http://example.com/1?a=1&amp;b=2\"/>\n<media:thumbnail url=\"http://example.com/t.png\"/>\n"
		+ "<content type=\"html\"><![CDATA[<i>x</i> & y]]></content>\n</entry>\n</feed>";

	/// <summary>
	/// Text and whitespace events that follow each other are merged into one "T:" entry. The parser
	/// may deliver text in several pieces, above all when the input is fed in chunks.
	/// </summary>
	sealed class Sink : IDocumentSink
	{
		public XmlTextParser Parser;
		public readonly List<string> Log = new List<string>();
		public readonly List<string> Errors = new List<string>();
		void Text(string t) { if (Log.Count > 0 && Log[Log.Count - 1].StartsWith("T:")) Log[Log.Count - 1] += t; else Log.Add("T:" + t); }
		public void OnText(string text) { Text(text); }
		public void OnWhitespace(string text) { Text(text); }
		public void OnComment(string text) { Log.Add("!--" + text); }
		public void OnCData(string keyword, string text) { Log.Add(keyword + ":" + text); }
		public void OnDirective(string text) { }
		public void OnXmlDeclaration(string text) { }
		public void OnStartElement(string ns, string local, string qname, bool empty)
		{
			// Attributes are read from the parser during the start event, so Parser must be set
			// before any input arrives. The namespace is shown in braces only when it is not
			// empty.
			Log.Add("<" + (ns == "" ? "" : "{" + ns + "}") + local + string.Concat(Parser.GetAttributes().Cast<AttributeInfo>().Select(a => " " + a.Name + "=" + a.Value)));
		}
		public void OnEndElement(string ns, string local, string qname, bool empty) { Log.Add("/" + local); }
		public void OnNamespaceDeclared(string prefix, string uri) { Log.Add("ns " + prefix + "=" + uri); }
		public void OnNamespaceEnd(string uri) { }
		/// <summary>
		/// The sink may rewrite the expansion array in place. Turning the raw "&amp;amp;" into "+"
		/// shows where text went through this hook.
		/// </summary>
		public void OnEvalEntity(string name, string[] expansion) { if (name == "amp" && expansion[0] == "&amp;") expansion[0] = "+"; }
		public void OnError(int code, string message) { Errors.Add(code + " " + message); }
	}

	/// <summary>
	/// A chunk starting at an even offset goes to AppendChars and one at an odd offset to
	/// AppendText. With an odd chunk size the two calls alternate; with an even size only
	/// AppendChars is used.
	/// </summary>
	static (XmlTextParser, Sink) Parse(string xml, int chunk, bool dom = false, params string[] options)
	{
		var sink = new Sink();
		var p = new XmlTextParser(sink, null);
		sink.Parser = p;
		p.SetBuildDom(dom);
		foreach (var o in options)
			p.ApplyOption(new ConfigRequest(o));
		for (int i = 0; i < xml.Length; i += chunk)
		{
			var part = xml.Substring(i, System.Math.Min(chunk, xml.Length - i));
			if (i % 2 == 0) p.AppendChars(part.ToCharArray(), 0, part.Length); else p.AppendText(part);
		}
		// FinishParsing ends the input, so an element still open at this point can be reported as
		// an error.
		p.FinishParsing();
		return (p, sink);
	}

	/// <summary>
	/// Whitespace-only text entries are dropped, because "T:" plus whitespace trims to length 2.
	/// </summary>
	static List<string> Items(Sink s) => s.Log.Where(e => !(e.StartsWith("T:") && e.Trim().Length == 2)).ToList();

	[Theory]
	[InlineData(1, true)]
	[InlineData(7, false)]
	[InlineData(4096, false)]
	public void StreamsRssEventsInChunksSplitMidTag(int chunk, bool cacheContent)
	{
		// The expected events are the same for chunk sizes 1, 7 and 4096, so tags split anywhere
		// give the same result. The first two entries, the rss and channel starts, are skipped,
		// and a self-closing element still reports its end.
		var (_, sink) = Parse(Rss, chunk, false, "CacheContent=" + cacheContent, "StringProcessingOptions=1");
		var items = Items(sink);
		Assert.Equal(new[] { "<title", "T:News & Views", "/title", "<item", "<title", "T:First", "/title", "<link", "T:http://example.com/1?a=1&b=2", "/link",
			"<description", "CDATA:<p>Hello <b>world</b></p>", "/description", "<dc:creator", "T:Ann", "/dc:creator", "/item",
			"<item", "<title", "T:Second", "/title", "<enclosure url=http://example.com/a.mp3 length=123 type=audio/mpeg", "/enclosure", "/item", "/channel", "/rss" },
			items.Skip(2));
		// The xmlns:dc declaration appears as a plain attribute named by its local part.
		Assert.Equal("<rss version=2.0 dc=http://purl.org/dc/elements/1.1/", items[0]);
	}

	[Fact]
	public void EntitiesPassRawToTheSinkUnlessDecodingIsOn()
	{
		// Without decoding, text keeps its entity references except those the sink rewrote. The
		// DOM text decodes all of them, numeric ones included.
		var (_, sink) = Parse("<a t=\"x&amp;y\">1 &amp; 2 &lt;&#233;&#x41;</a>", 3);
		Assert.Equal(new[] { "<a t=x+y", "T:1 + 2 &lt;&#233;&#x41;", "/a" }, sink.Log);
		var (p, _) = Parse("<a t=\"x&amp;y\">1 &amp; 2 &lt;&#233;&#x41;</a>", 3, true);
		Assert.Equal("1 & 2 <\u00e9A", p.GetCurrentNodeText());
		// Unquoted attribute values are accepted, and a bare & that forms no entity is kept as
		// written.
		var (_, unquoted) = Parse("<a t=\"x&amp;y\" u=p&amp;q v=r&s></a>", 3);
		Assert.Equal("<a t=x+y u=p+q v=r&s", unquoted.Log[0]);
	}

	[Fact]
	public void AtomNamespacesAndCDataInDomAndEvents()
	{
		// The default namespace is declared with an empty prefix, each element reports its
		// namespace URI, and no errors are raised.
		var (p, sink) = Parse(Atom, 5, true);
		Assert.Contains("ns =http://www.w3.org/2005/Atom", sink.Log);
		Assert.Contains("<{http://www.w3.org/2005/Atom}entry", sink.Log);
		Assert.Contains("<{http://search.yahoo.com/mrss/}thumbnail url=http://example.com/t.png", sink.Log);
		Assert.Contains("CDATA:<i>x</i> & y", sink.Log);
		Assert.Empty(sink.Errors);
		// The node text is the decoded CDATA content, while the current value keeps the CDATA
		// markup.
		Assert.True(p.SelectPath("/feed/entry/content"));
		Assert.Equal("<i>x</i> & y", p.GetCurrentNodeText());
		Assert.Equal("<![CDATA[<i>x</i> & y]]>", p.GetCurrentValue());
		// The DOM keeps xml:lang as the only attribute, with the XML namespace, so xmlns
		// declarations are not counted among the attributes.
		var lang = p.ResolvePath("/feed").Attributes.Cast<AttributeInfo>().Single();
		Assert.Equal("lang=en http://www.w3.org/XML/1998/namespace", lang.Name + "=" + lang.Value + " " + lang.NamespaceUri);
		// The path is resolved from the current node: ".." goes up to entry and then down to link.
		Assert.True(p.SelectPath("../link"));
		Assert.Equal("http://example.com/1?a=1&b=2", p.GetAttributes().Cast<AttributeInfo>().Single(a => a.Name == "href").Value);
		Assert.Equal("Tom & Jerry", p.ResolvePath("/feed/title").GetText());
	}

	[Fact]
	public void DomSelectsRssNodesByPath()
	{
		var (p, _) = Parse(Rss, 11, true);
		// Indexes are 1-based, *[3] picks the third child of any name, and GetPath returns the
		// path by name with its index.
		Assert.True(p.NodeExists("/rss/channel/item[2]/enclosure"));
		Assert.False(p.NodeExists("/rss/channel/item[3]"));
		Assert.False(p.NodeExists("/feed"));
		Assert.True(p.SelectPath("/rss/channel/item[2]/title"));
		Assert.Equal("Second", p.GetCurrentNodeText());
		Assert.Equal("/rss/channel/item[2]/title", p.ResolvePath("/rss/channel/*[3]/title").GetPath());
		Assert.True(p.SelectPath("/rss/channel/item[1]"));
		// A path without the prefix still finds dc:creator.
		Assert.Equal("Ann", p.ResolvePath("creator").GetText());
		Assert.Equal("<p>Hello <b>world</b></p>", p.ResolvePath("dc:creator/../description").GetText());
		Assert.Equal(new[] { "title", "item", "item" }, p.ResolvePath("/rss/channel").Children.Cast<ElementNode>().Select(n => n.Name.LocalName));
		Assert.Equal(207, Assert.Throws<ErrorCodeException>(() => p.ValidateXPath("/rss/nothing")).GetErrorCode());
	}

	[Fact]
	public void MalformedDocumentsFail()
	{
		// In DOM mode each malformed input throws ErrorCodeException with its own code.
		Assert.Equal(201, Assert.Throws<ErrorCodeException>(() => Parse("<a><b></a>", 4, true)).GetErrorCode());
		Assert.Equal(206, Assert.Throws<ErrorCodeException>(() => Parse("<a><b></b>", 4, true)).GetErrorCode());
		Assert.Equal(210, Assert.Throws<ErrorCodeException>(() => Parse("just text", 4, true)).GetErrorCode());
		// An unterminated tag fails even without a DOM, while text containing "<" is accepted
		// leniently without one. An unknown prefix is reported through OnError instead of being
		// thrown.
		Assert.Equal(205, Assert.Throws<ErrorCodeException>(() => Parse("<a>x</a><b", 4)).GetErrorCode());
		Assert.Equal(204, Assert.Throws<ErrorCodeException>(() => Parse("<a>1 < 2</a>", 4, true)).GetErrorCode());
		var (_, lenient) = Parse("<a>1 < 2</a>", 4);
		Assert.Equal(new[] { "<a", "T:1 < 2", "/a" }, lenient.Log);
		var (_, unknown) = Parse("<x:a/>", 4, true);
		Assert.Equal(new[] { "202 Unknown element prefix (can't find namespace)." }, unknown.Errors);
	}

	[Fact]
	public void OptionsGoThroughTheChainToTheBase()
	{
		var p = new XmlTextParser(null, null);
		// With no sink the parser still takes options. A bare name returns the current value as
		// text, the name is matched without regard to case, "name = value" tolerates spaces, and
		// an unknown name throws.
		Assert.Equal("True", p.ApplyOption(new ConfigRequest("cachecontent")));
		p.ApplyOption(new ConfigRequest("CacheContent = false"));
		Assert.False(p.GetCaptureText());
		Assert.Equal(100, Assert.Throws<ErrorCodeException>(() => p.ApplyOption(new ConfigRequest("NoSuchOption=1"))).GetErrorCode());
	}

	[Fact]
	public void ParsesAFileInItsDeclaredEncoding()
	{
		var path = System.IO.Path.GetTempFileName();
		try
		{
			// The file's declared encoding is honored, so é is read from its single Latin-1 byte.
			System.IO.File.WriteAllBytes(path, System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes("<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><rss><t>caf\u00e9</t></rss>"));
			var p = new XmlTextParser(null, null);
			p.SetBuildDom(true);
			p.ParseSource(path);
			Assert.Equal("caf\u00e9", p.ResolvePath("/rss/t").GetText());
			// The second file has no declaration and is read as UTF-16 from its byte-order mark.
			// ResetParser clears the first parse before the parser is used again.
			System.IO.File.WriteAllBytes(path, System.Text.Encoding.Unicode.GetPreamble().Concat(System.Text.Encoding.Unicode.GetBytes("<rss><t>\u00e9t\u00e9</t></rss>")).ToArray());
			p.ResetParser();
			p.ParseSource(path);
			Assert.Equal("\u00e9t\u00e9", p.ResolvePath("/rss/t").GetText());
		}
		finally { System.IO.File.Delete(path); }
	}
}
