// ProxiedSocket over TcpConnection against in-test peers on 127.0.0.1: echo, SOCKS4/4a, SOCKS5 and CONNECT proxies, TLS.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using App.Cryptography;
using Xunit;

/// <summary>
/// Every server below is started by a static field initializer, so each one listens once per test
/// run on a loopback port that the operating system picks, and all tests share them.
/// </summary>
public class ProxiedSocketTests {
	/// <summary>
	/// Both certificates are self-signed and built once. ServerCert is what the TLS echo server
	/// presents; OtherCert is a different certificate, used as the wrong trusted certificate in the
	/// refusal test.
	/// </summary>
	internal static readonly X509Certificate2 ServerCert = MakeCert("CN=localhost"), OtherCert = MakeCert("CN=other");

	/// <summary>A self-signed certificate with its key, made by openssl.</summary>
	static X509Certificate2 MakeCert(string subject) {
		// A fresh directory per call keeps the two certificates' key and output files apart.
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// The two openssl runs must go in this order, because the second packs the key.pem and
		// cert.pem written by the first into cert.pfx under the password "pw".
		foreach (string arguments in new[] {
			"req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /"+subject,
			"pkcs12 -export -out cert.pfx -inkey key.pem -in cert.pem -passout pass:pw -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1"})
			using (System.Diagnostics.Process openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
				openssl.WaitForExit();
		// Loading the PKCS#12 file with the same password as -passout gives a certificate that
		// carries its private key, which AuthenticateAsServer needs.
		X509Certificate2 cert = new X509Certificate2(Path.Combine(dir, "cert.pfx"), "pw");
		Directory.Delete(dir, true);
		return cert;
	}

	/// <summary>Serves each accepted client on its own thread; returns the port.</summary>
	internal static int Serve(Action<TcpClient> handler) {
		// Port 0 lets the operating system choose a free port; the chosen port is read back from
		// LocalEndpoint and returned.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		// The accept loop never ends and the listener is never stopped. Background threads keep it
		// from holding the test process open.
		new Thread(() => {
			for (; ; ) {
				TcpClient client = listener.AcceptTcpClient();
				// Each client gets its own thread, and `using` closes the client when the handler
				// returns. Exceptions are swallowed, so a peer that drops mid-protocol ends only
				// its own connection.
				new Thread(() => { try { using (client) handler(client); } catch (Exception) { } }) { IsBackground = true }.Start();
			}
		}) { IsBackground = true }.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	static void Echo(Stream stream) {
		byte[] buffer = new byte[4096];
		// Everything read is written back until Read returns 0, which means the peer has finished
		// sending. The same loop serves plain streams and SslStream.
		for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;)
			stream.Write(buffer, 0, n);
	}

	static readonly int EchoPort = Serve(client => Echo(client.GetStream()));

	/// <summary>
	/// The server authenticates with ServerCert, asks for no client certificate, allows TLS 1.2
	/// only and skips revocation checks, then echoes the decrypted data.
	/// </summary>
	static readonly int TlsEchoPort = Serve(client => {
		using (SslStream ssl = new SslStream(client.GetStream())) {
			ssl.AuthenticateAsServer(ServerCert, false, SslProtocols.Tls12, false);
			Echo(ssl);
		}
	});

	internal static byte[] ReadExactly(Stream stream, int count) {
		byte[] data = new byte[count];
		// Read may return fewer bytes than asked, so the loop keeps reading into the rest of the
		// buffer. A 0 or negative result before count bytes throws EndOfStreamException. A count
		// of 0 returns an empty array without reading.
		for (int read = 0, n; read < count; read += n)
			if ((n = stream.Read(data, read, count - read)) <= 0)
				throw new EndOfStreamException();
		return data;
	}

	/// <summary>Copies both ways between the client and 127.0.0.1:port until either side ends.</summary>
	static void Relay(NetworkStream client, int port) {
		using (TcpClient target = new TcpClient("127.0.0.1", port)) {
			NetworkStream upstream = target.GetStream();
			// Target-to-client copying runs on a background thread, while client-to-target copying
			// runs here. When the client stops sending, CopyTo returns and `using` closes the
			// target, which ends the other copy; its exception is swallowed.
			new Thread(() => { try { upstream.CopyTo(client); } catch (Exception) { } }) { IsBackground = true }.Start();
			client.CopyTo(upstream);
		}
	}

	/// <summary>SOCKS5 with user/password "bob"/"pw" (RFC 1928/1929), connecting to the requested IPv4 port.</summary>
	internal static readonly int Socks5Port = Serve(client => {
		NetworkStream stream = client.GetStream();
		// The greeting is two bytes, a version and a method count. The methods that follow are
		// read only to consume them.
		byte[] greeting = ReadExactly(stream, 2);
		byte[] methods = ReadExactly(stream, greeting[1]);
		// Method 2 is chosen whatever the client offered.
		stream.Write(new byte[] { 5, 2 }, 0, 2);
		// The sub-negotiation's version byte is consumed and ignored.
		ReadExactly(stream, 1);
		// The user name and the password are each one length byte followed by that many ASCII
		// bytes.
		string user = Encoding.ASCII.GetString(ReadExactly(stream, ReadExactly(stream, 1)[0]));
		string password = Encoding.ASCII.GetString(ReadExactly(stream, ReadExactly(stream, 1)[0]));
		bool ok = user == "bob" && password == "pw";
		// The status is 0 when both match and 1 otherwise. On failure the handler returns and
		// Serve's `using` closes the connection.
		stream.Write(new byte[] { 1, (byte)(ok ? 0 : 1) }, 0, 2);
		if (!ok)
			return;
		// A fixed 10 bytes fits only an IPv4 request: version, command, reserved, address type,
		// four address bytes and two port bytes. The address is ignored.
		byte[] request = ReadExactly(stream, 10);
		stream.Write(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 }, 0, 10);
		// The port is big-endian in bytes 8 and 9. For example, 0xC3 and 0x50 give 0xC3 << 8 |
		// 0x50 = 50000.
		Relay(stream, request[8] << 8 | request[9]);
	});

	/// <summary>SOCKS4 and 4a for user id "bob", connecting to the requested port.</summary>
	static readonly int Socks4Port = Serve(client => {
		NetworkStream stream = client.GetStream();
		// The fixed header has the port in bytes 2–3 and the IPv4 address in bytes 4–7.
		byte[] request = ReadExactly(stream, 8);
		// Each call reads one NUL-terminated string a byte at a time, so nothing after the
		// terminator is consumed.
		Func<string> text = () => { StringBuilder value = new StringBuilder(); for (byte b; (b = ReadExactly(stream, 1)[0]) != 0;) value.Append((char)b); return value.ToString(); };
		bool ok = text() == "bob";
		// An address whose first byte is 0 and last byte is nonzero marks the 4a form. A host name
		// then follows the user id; it is read and discarded.
		if (request[4] == 0 && request[7] != 0)
			text();
		// The second reply byte is 90 when the user id matches and 91 otherwise. The connection
		// closes after a refusal because the handler returns.
		stream.Write(new byte[] { 0, (byte)(ok ? 90 : 91), 0, 0, 0, 0, 0, 0 }, 0, 8);
		if (ok)
			Relay(stream, request[2] << 8 | request[3]);
	});

	/// <summary>Reads a request's head, up to and with its blank line.</summary>
	static string ReadHead(NetworkStream stream) {
		// Reading one byte at a time stops exactly after the blank line, so any bytes the client
		// sends after the head stay in the stream for Relay.
		StringBuilder head = new StringBuilder();
		while (!head.ToString().EndsWith("\r\n\r\n"))
			head.Append((char)ReadExactly(stream, 1)[0]);
		return head.ToString();
	}

	/// <summary>HTTP CONNECT proxy requiring Basic bob:pw.</summary>
	internal static readonly int ConnectPort = Serve(client => {
		NetworkStream stream = client.GetStream();
		string[] lines = ReadHead(stream).Split(new[] { "\r\n" }, StringSplitOptions.None);
		// Authorization needs a whole line equal to the expected Basic header. Requiring an index
		// above 0 keeps the request line itself from counting.
		bool authorized = Array.IndexOf(lines, "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("bob:pw"))) > 0;
		byte[] reply = Encoding.ASCII.GetBytes(authorized ? "HTTP/1.0 200 Connection established\r\nProxy-agent: test\r\n\r\n" : "HTTP/1.0 407 Proxy Authentication Required\r\n\r\n");
		stream.Write(reply, 0, reply.Length);
		if (authorized)
			Relay(stream, int.Parse(lines[0].Split(' ')[1].Split(':')[1]));
	});

	/// <summary>HTTP CONNECT proxy that answers every request with 503.</summary>
	static readonly int BusyProxyPort = Serve(client => {
		NetworkStream stream = client.GetStream();
		ReadHead(stream);
		byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 503 Service Unavailable\r\n\r\n");
		stream.Write(reply, 0, reply.Length);
		// After the 503 the connection stays open for 10 s, so the client must act on the status
		// line rather than on a close.
		Thread.Sleep(10000);
	});

	/// <summary>
	/// The server accepts and never writes, holding each connection for 10 s. The proxy timeout
	/// test relies on this.
	/// </summary>
	internal static readonly int SilentPort = Serve(client => Thread.Sleep(10000));

	/// <summary>Records the progress messages, such as the dual-stack connect results.</summary>
	class ProgressSocket : ProxiedSocket {
		/// <summary>
		/// The list is locked on every access because the dual-stack test polls it from the test
		/// thread after ConnectToHost has already thrown.
		/// </summary>
		public readonly System.Collections.Generic.List<string> Progress = new System.Collections.Generic.List<string>();
		public ProgressSocket() : base(null, new object()) {
		}
		public override void NotifyProgress(int level, string message, string category) {
			lock (Progress)
				Progress.Add(message);
		}
	}

	/// <summary>
	/// firewallType 0 means a direct connection, and no proxy settings are applied. The theory test
	/// maps type 1 to the CONNECT proxy, type 3 to SOCKS5, and types 2 and 10 to SOCKS4.
	/// </summary>
	static ProxiedSocket NewSocket(int firewallType = 0, int proxyPort = 0, string user = "bob") {
		ProxiedSocket socket = new ProxiedSocket(null, new object());
		// This value is 20 here. The timeout test sets 1 and expects the failure within 0.8 to 4
		// seconds.
		socket.OnBytesSent(20);
		// With CRLF as the line end, ReadUntil(0, null) returns one line without its terminator,
		// as AssertEchoes checks.
		socket.SetEol(ConnectionBase.CrLf);
		socket.StopReading();
		if (firewallType != 0) {
			FirewallSettings firewall = new FirewallSettings();
			firewall.SetFirewallType(firewallType);
			firewall.SetHost("127.0.0.1");
			firewall.SetPort(proxyPort);
			// The default user name matches the one every test proxy accepts. The password is
			// always "pw", so passing another user name exercises each proxy's refusal path.
			firewall.SetUser(user);
			firewall.SetPassword("pw");
			socket.SetFirewallSettings(firewall);
		}
		return socket;
	}

	static void AssertEchoes(ProxiedSocket socket) {
		// Two CRLF-terminated lines go out in one send and come back as two separate reads.
		socket.SendText("hello\r\nworld\r\n");
		Assert.Equal("hello", socket.ReadUntil(0, null));
		Assert.Equal("world", socket.ReadUntil(0, null));
		// With no line end and a maximum line length of 4, reads go by count. For "0123456789",
		// ReadUntil(4) gives "0123" and ReadUntil(6) gives the remaining "456789".
		socket.SetEol(ConnectionBase.EmptyBytes);
		socket.SetMaxLineLength(4);
		socket.SendNonEmpty(Encoding.ASCII.GetBytes("0123456789"));
		Assert.Equal("0123", socket.ReadUntil(4, null));
		Assert.Equal("456789", socket.ReadUntil(6, null));
	}

	static ErrorCodeException ConnectFails(ProxiedSocket socket, int port) {
		// The exception is returned so callers can check its code, after confirming the socket was
		// not left connected.
		ErrorCodeException error = Assert.Throws<ErrorCodeException>(() => socket.ConnectToHost("127.0.0.1", port));
		Assert.False(socket.IsConnected());
		return error;
	}

	[Fact]
	public void DirectConnectSendsAndReadsLinesAndCounts() {
		ProxiedSocket socket = NewSocket();
		socket.ConnectToHost("127.0.0.1", EchoPort);
		Assert.True(socket.IsConnected());
		Assert.True(socket.IsReadyToSend());
		AssertEchoes(socket);
		// Passing false disconnects, as the next assertion checks.
		socket.ConnectInternal(false);
		Assert.False(socket.IsConnected());
	}

	[Theory]
	[InlineData(3)]
	[InlineData(2)]
	[InlineData(10)]
	[InlineData(1)]
	public void ProxyTunnelsForItsUserAndRefusesOthers(int firewallType) {
		int proxyPort = firewallType == 1 ? ConnectPort : firewallType == 3 ? Socks5Port : Socks4Port;
		ProxiedSocket socket = NewSocket(firewallType, proxyPort);
		socket.ConnectToHost("127.0.0.1", EchoPort);
		Assert.True(socket.IsReadyToSend());
		AssertEchoes(socket);
		// A different user name meets each proxy's own refusal: SOCKS5 status 1, SOCKS4 code 91,
		// or HTTP 407. The client reports all of them as 118.
		Assert.Equal(118, ConnectFails(NewSocket(firewallType, proxyPort, "eve"), EchoPort).GetErrorCode());
	}

	[Fact]
	public void ConnectProxyErrorStatusFails() {
		// A 503 status fails with the same code as a refused login.
		Assert.Equal(118, ConnectFails(NewSocket(1, BusyProxyPort), EchoPort).GetErrorCode());
	}

	[Theory]
	[InlineData(false, 0)]
	[InlineData(true, 0)]
	[InlineData(true, 3)]
	public void TlsAcceptsTrustedOrAnyCertificate(bool any, int firewallType) {
		// With type 0 the proxy port is ignored. With type 3 the TLS handshake runs end to end
		// through the SOCKS5 relay to the TLS echo server.
		ProxiedSocket socket = NewSocket(firewallType, Socks5Port);
		socket.SetSslStartMode(1);
		socket.SetTrustedServerCertificate(new Certificate(any ? ProtocolConstants.AnyCertificate : ServerCert.RawData));
		socket.ConnectToHost("127.0.0.1", TlsEchoPort);
		// The certificate the socket reports must be ServerCert in both trust modes.
		Assert.Equal(ServerCert.RawData, socket.GetCurrentCertificate().GetEncoded());
		AssertEchoes(socket);
	}

	[Fact]
	public void TlsRefusesOtherOrUntrustedCertificate() {
		ProxiedSocket socket = NewSocket();
		socket.SetSslStartMode(1);
		// Trusting only OtherCert must refuse the server. The second half sets no trusted
		// certificate at all, and the self-signed ServerCert fails with the same code.
		socket.SetTrustedServerCertificate(new Certificate(OtherCert.RawData));
		Assert.Equal(270, ConnectFails(socket, TlsEchoPort).GetErrorCode());
		socket = NewSocket();
		socket.SetSslStartMode(1);
		Assert.Equal(270, ConnectFails(socket, TlsEchoPort).GetErrorCode());
	}

	[Fact]
	public void RefusedPortFailsAndClosedPeerEndsReads() {
		TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
		closed.Start();
		int port = ((IPEndPoint)closed.LocalEndpoint).Port;
		// Stopping the listener right after binding leaves a port with nothing listening, so the
		// connect is refused.
		closed.Stop();
		Assert.Equal(700, ConnectFails(NewSocket(), port).GetErrorCode());
		// Dual stack (IP version 3): the failed connect is reported as a failure, not a success.
		ProgressSocket dual = new ProgressSocket();
		dual.OnBytesSent(20);
		dual.SetIPVersion(3);
		Assert.Equal(700, ConnectFails(dual, port).GetErrorCode());
		Func<string> result = () => { lock (dual.Progress) return dual.Progress.Find(m => m.StartsWith("Failed") || m.EndsWith("successfully")); };
		// The outcome message can arrive after ConnectToHost has thrown, so the loop polls up to
		// 200 × 50 ms = 10 s.
		for (int i = 0; i < 200 && result() == null; i++)
			Thread.Sleep(50);
		Assert.Equal("Failed to connect to the remote host", result());
		// The peer writes one line, then Serve's `using` closes it as the handler returns.
		int closingPort = Serve(client => client.GetStream().Write(Encoding.ASCII.GetBytes("bye\r\n"), 0, 5));
		ProxiedSocket socket = NewSocket();
		socket.ConnectToHost("127.0.0.1", closingPort);
		Assert.Equal("bye", socket.ReadUntil(0, null));
		// The read after the only line meets end of stream and fails with 32000.
		Assert.Equal(32000, Assert.Throws<ErrorCodeException>(() => socket.ReadUntil(0, null)).GetErrorCode());
	}

	[Fact]
	public void SilentProxyTimesOut() {
		// The silent server holds its connection for 10 s. A failure with 301 inside 0.8–4 s
		// therefore comes from the client's own timeout, not from the peer closing.
		ProxiedSocket socket = NewSocket(3, SilentPort);
		socket.OnBytesSent(1);
		DateTime start = DateTime.UtcNow;
		Assert.Equal(301, ConnectFails(socket, EchoPort).GetErrorCode());
		Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 0.8, 4);
	}
}
