// Feeds over HTTP and HTTPS as a user reads them, against in-test peers on 127.0.0.1: auth, TLS certificates, proxies, SOCKS5, Timeout.
using System;
using System.Data.CData.RSS;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

public class HttpFeedTests {
	/// <summary>
	/// Every in-test server sends these exact bytes, so each query path yields the same rows.
	/// </summary>
	static readonly byte[] Feed = File.ReadAllBytes(ProviderTests.Data("news.xml"));
	/// <summary>
	/// This is the header value expected for bob:pw, used by both the server and the proxy.
	/// </summary>
	static readonly string BobPw = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("bob:pw"));

	internal static string ReadHead(Stream stream) {
		StringBuilder head = new StringBuilder();
		// The head is read one byte at a time up to the blank line, so no body byte or following
		// request is consumed.
		while (!head.ToString().EndsWith("\r\n\r\n"))
			head.Append((char)ProxiedSocketTests.ReadExactly(stream, 1)[0]);
		return head.ToString();
	}

	internal static void Write(Stream stream, string text, byte[] body = null) {
		byte[] data = Encoding.ASCII.GetBytes(text);
		stream.Write(data, 0, data.Length);
		if (body != null)
			stream.Write(body, 0, body.Length);
	}

	static string Md5(string text) {
		return string.Concat(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(text)).Select(b => b.ToString("x2")));
	}

	/// <summary>The request's Digest response for bob:pw (qop auth) is right.</summary>
	static bool DigestMatches(string head) {
		// The Digest parameters are collected into a name-to-value map; quotes are optional and a
		// value ends at a quote or comma. Without a Digest header the inner match is empty and the
		// map has no entries.
		var p = Regex.Matches(Regex.Match(head, "\r\nAuthorization: Digest (.*)\r\n").Groups[1].Value, "(\\w+)=\"?([^\",]*)").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
		// The response is recomputed for qop auth: MD5(MD5(user:realm:password) : nonce : nc :
		// cnonce : auth : MD5(GET:uri)). The realm "feeds" matches the challenge sent below.
		return p.Count > 0 && p["response"] == Md5(Md5("bob:feeds:pw") + ":" + p["nonce"] + ":" + p["nc"] + ":" + p["cnonce"] + ":auth:" + Md5("GET:" + p["uri"]));
	}

	/// <summary>One request: /feed.xml by length, /chunked.xml in chunks, /moved redirects to /feed.xml, /auth/… needs Basic and /digest/… Digest bob:pw.</summary>
	static void Answer(Stream stream) {
		// The path is the second token of the request line, such as "/feed.xml" in "GET /feed.xml
		// HTTP/1.1".
		string head = ReadHead(stream), path = head.Split(' ')[1];
		if (path.StartsWith("/auth/") && !head.Contains("\r\nAuthorization: " + BobPw + "\r\n"))
			Write(stream, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"feeds\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
		else if (path.StartsWith("/digest/") && !DigestMatches(head))
			Write(stream, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Digest realm=\"feeds\", nonce=\"n" + Guid.NewGuid().ToString("N") + "\", qop=\"auth\"\r\nContent-Length: 0\r\n\r\n");
		else if (path == "/moved")
			Write(stream, "HTTP/1.1 302 Found\r\nLocation: /feed.xml\r\nContent-Length: 0\r\n\r\n");
		else if (path == "/chunked.xml") {
			// The first chunk is all but the last 100 bytes, with its size in hex. The second
			// chunk declares 64 hex (100 bytes) and carries an extension the reader must skip. The
			// zero chunk ends the body.
			Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nTransfer-Encoding: chunked\r\n\r\n" + (Feed.Length - 100).ToString("x") + "\r\n", Feed.Take(Feed.Length - 100).ToArray());
			Write(stream, "\r\n64;x=y\r\n", Feed.Skip(Feed.Length - 100).ToArray());
			Write(stream, "\r\n0\r\n\r\n");
		} else
			Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + Feed.Length + "\r\nConnection: close\r\n\r\n", Feed);
	}

	/// <summary>
	/// Requests keep being answered on one accepted connection, so keep-alive and Digest retries
	/// reuse it.
	/// </summary>
	static readonly int HttpPort = ProxiedSocketTests.Serve(client => { for (; ; ) Answer(client.GetStream()); });

	static readonly int HttpsPort = ProxiedSocketTests.Serve(client => {
		using (SslStream ssl = new SslStream(client.GetStream())) {
			// The server presents its certificate, asks for no client certificate, allows TLS 1.2
			// only and skips revocation checks.
			ssl.AuthenticateAsServer(ProxiedSocketTests.ServerCert, false, SslProtocols.Tls12, false);
			Answer(ssl);
		}
	});

	/// <summary>An HTTP proxy for absolute URIs that wants Basic bob:pw: it passes the request on to 127.0.0.1 and the reply back.</summary>
	static readonly int HttpProxyPort = ProxiedSocketTests.Serve(client => {
		NetworkStream stream = client.GetStream();
		string head = ReadHead(stream);
		if (!head.Contains("\r\nProxy-Authorization: " + BobPw + "\r\n")) {
			Write(stream, "HTTP/1.1 407 Proxy Authentication Required\r\nContent-Length: 0\r\n\r\n");
			return;
		}
		// The request line carries an absolute URI. Only its port is used, and the connection
		// always goes to 127.0.0.1.
		Uri target = new Uri(head.Split(' ')[1]);
		using (TcpClient upstream = new TcpClient("127.0.0.1", target.Port)) {
			// Stripping the scheme and authority turns the request line into a plain path for the
			// upstream server. Only the head is forwarded.
			Write(upstream.GetStream(), head.Replace(target.GetLeftPart(UriPartial.Authority), ""));
			// The reply is copied back until the upstream closes, which happens after the
			// Connection: close reply.
			upstream.GetStream().CopyTo(stream);
		}
	});

	static string Uri(int port, string path = "/feed.xml", string scheme = "http") {
		return "URI=" + scheme + "://127.0.0.1:" + port + path;
	}

	/// <summary>
	/// The DER bytes go to a temporary file so the connection string can name the certificate by
	/// path.
	/// </summary>
	static string CertFile(byte[] der) {
		string path = Path.GetTempFileName();
		File.WriteAllBytes(path, der);
		return path;
	}

	static void AssertSelects(string connectionString) {
		Assert.Equal(new[] { "Markets rise", "Rain expected" }, ProviderTests.Query(connectionString, "SELECT Title FROM [Example News] LIMIT 2").Select(r => r[0]));
	}

	static string TestFails(string connectionString) {
		using (RSSConnection connection = new RSSConnection(connectionString)) {
			// TestConnection must throw a message starting with "Connection failed". The message
			// is returned so callers can check the cause in it.
			string message = Assert.ThrowsAny<Exception>(() => connection.TestConnection()).Message;
			Assert.StartsWith("Connection failed", message);
			return message;
		}
	}

	[Theory]
	[InlineData("/feed.xml")]
	[InlineData("/chunked.xml")]
	[InlineData("/moved")]
	public void SelectsAFeedServedOverHttp(string path) {
		AssertSelects(Uri(HttpPort, path));
	}

	[Fact]
	public void BasicAndDigestAuthAreSentAndAWrongOrMissingPasswordFails() {
		AssertSelects(Uri(HttpPort, "/auth/feed.xml") + ";Auth Scheme=Basic;User=bob;Password=pw");
		Assert.Contains("401", TestFails(Uri(HttpPort, "/auth/feed.xml") + ";Auth Scheme=Basic;User=bob;Password=no"));
		Assert.Contains("401", TestFails(Uri(HttpPort, "/auth/feed.xml")));
		AssertSelects(Uri(HttpPort, "/digest/feed.xml") + ";Auth Scheme=Digest;User=bob;Password=pw");
		Assert.Contains("401", TestFails(Uri(HttpPort, "/digest/feed.xml") + ";Auth Scheme=Digest;User=bob;Password=no"));
	}

	[Theory]
	[InlineData(false)]
	[InlineData(true)]
	public void HttpsAcceptsTheServersCertificateOrAny(bool any) {
		// "*" accepts any certificate; otherwise the connection is pinned to a file holding the
		// server's own certificate.
		AssertSelects(Uri(HttpsPort, scheme: "https") + ";SSL Server Cert=" + (any ? "*" : CertFile(ProxiedSocketTests.ServerCert.RawData)));
	}

	[Fact]
	public void HttpsRefusesAnotherOrAnUntrustedCertificate() {
		Assert.Contains("certificate", TestFails(Uri(HttpsPort, scheme: "https") + ";SSL Server Cert=" + CertFile(ProxiedSocketTests.OtherCert.RawData)));
		// Without a pinned certificate the test server's certificate is refused as well.
		Assert.Contains("certificate", TestFails(Uri(HttpsPort, scheme: "https")));
	}

	[Fact]
	public void GoesThroughAnHttpProxyAndRefusesAWrongProxyPassword() {
		string proxy = ";Proxy Server=127.0.0.1;Proxy Port=" + HttpProxyPort + ";Proxy User=bob;Proxy Password=";
		AssertSelects(Uri(HttpPort) + proxy + "pw");
		Assert.Contains("407", TestFails(Uri(HttpPort) + proxy + "no"));
		// HTTPS goes through the proxy on ConnectPort rather than the HTTP proxy above.
		AssertSelects(Uri(HttpsPort, scheme: "https") + ";SSL Server Cert=*;Proxy Server=127.0.0.1;Proxy Port=" + ProxiedSocketTests.ConnectPort + ";Proxy User=bob;Proxy Password=pw");
	}

	[Fact]
	public void GoesThroughASocks5FirewallAndRefusesAWrongUser() {
		string firewall = ";Firewall Type=SOCKS5;Firewall Server=127.0.0.1;Firewall Port=" + ProxiedSocketTests.Socks5Port + ";Firewall Password=pw;Firewall User=";
		AssertSelects(Uri(HttpPort) + firewall + "bob");
		AssertSelects(Uri(HttpsPort, scheme: "https") + ";SSL Server Cert=*" + firewall + "bob");
		// A wrong user must fail; only the failure is checked, not its message.
		TestFails(Uri(HttpPort) + firewall + "eve");
	}

	class TypeListener : rro230o.IContentListener {
		internal string Type;
		public void SetContentType(string contentType) { Type = contentType; }
		public void WriteText(string content) { }
		public void Flush() { }
		public void Write(char[] buffer) { }
		public void Write(char[] buffer, int start, int count) { }
		public void Begin() { }
		public void Finish() { }
	}

	[Fact]
	public void TheContentTypeReachesTheListenerInAnyLetterCase() {
		TypeListener listener = new TypeListener();
		// The header name arrives in lower case and still reaches SetContentType.
		new rro230o.HttpHeaderHandler(null, listener).OnHeader("content-type", "text/xml");
		Assert.Equal("text/xml", listener.Type);
	}

	[Fact]
	public void AFailedFetchIsNotRetriedWithinAStatement() {
		int accepted = 0;
		// This server accepts a connection, counts it and holds it silently for 10 seconds, well
		// past the 1-second Timeout.
		int port = ProxiedSocketTests.Serve(client => { System.Threading.Interlocked.Increment(ref accepted); System.Threading.Thread.Sleep(10000); });
		Assert.Equal("Timeout.", Assert.ThrowsAny<Exception>(() => ProviderTests.Query(Uri(port) + ";Timeout=1", "SELECT Title FROM [Example News]")).Message);
		// Exactly one accepted connection shows the failed fetch was not tried again.
		Assert.Equal(1, accepted);
	}

	[Fact]
	public void ASilentServerTimesOut() {
		DateTime start = DateTime.UtcNow;
		TestFails(Uri(ProxiedSocketTests.SilentPort) + ";Timeout=1");
		// The bounds of 0.8 to 5 seconds leave room around Timeout=1 for scheduling delays.
		Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 0.8, 5);
	}
}
