// UdpSocketComponent between two components on 127.0.0.1; QuicConnection through ConnectionHandler against ngtcp2's gtlsserver.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using App.Cryptography;
using Xunit;

public class QuicTests {
	/// <summary>
	/// The component's callbacks arrive on its own thread, so both lists are locked. Received
	/// entries take the form "text|address|port".
	/// </summary>
	class Udp : UdpSocketComponent {
		public readonly List<string> Received = new List<string>(), Errors = new List<string>();
		public Udp() : base(null) {
		}
		public override void OnDataReceived(byte[] data, string address, int port) {
			lock (Received)
				Received.Add(Encoding.ASCII.GetString(data) + "|" + address + "|" + port);
		}
		public override void OnError(int code, string message) {
			lock (Errors)
				Errors.Add(code + " " + message);
		}
	}

	static void WaitFor(Func<bool> condition) {
		// The loop polls up to 400 × 50 ms = 20 s and returns quietly on timeout; callers assert
		// afterwards.
		for (int i = 0; i < 400 && !condition(); i++)
			Thread.Sleep(50);
	}

	[Fact]
	public void UdpComponentsExchangeDatagramsBothWays() {
		Udp a = new Udp(), b = new Udp();
		a.SetLocalHostInternal("127.0.0.1");
		b.SetLocalHostInternal("127.0.0.1");
		// Both components must start before their local ports are read, since each one's remote
		// port is the other's local port.
		a.Start();
		b.Start();
		try {
			a.SetRemoteHost("127.0.0.1");
			a.SetRemotePort(b.GetLocalPort());
			a.Send(Encoding.ASCII.GetBytes("ping"));
			WaitFor(() => b.Received.Count > 0);
			// The receiver reports the sender's address and local port along with the text.
			Assert.Equal(new[] { "ping|127.0.0.1|" + a.GetLocalPort() }, b.Received);
			b.SetRemoteHost("127.0.0.1");
			b.SetRemotePort(a.GetLocalPort());
			b.SendData(Encoding.ASCII.GetBytes("pong"));
			WaitFor(() => a.Received.Count > 0);
			Assert.Equal(new[] { "pong|127.0.0.1|" + b.GetLocalPort() }, a.Received);
		} finally {
			a.Stop();
			b.Stop();
		}
	}

	[Fact]
	public void UdpSendToClosedPortOrUnknownHostEndsInError() {
		int closedPort;
		// Binding a probe socket yields a free UDP port, and disposing it leaves that port with
		// nothing listening.
		using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
			probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			closedPort = ((IPEndPoint)probe.LocalEndPoint).Port;
		}
		Udp a = new Udp();
		a.SetRemoteHost("127.0.0.1");
		a.SetRemotePort(closedPort);
		// Remote host, remote port and connect-on-bind are all set before Start. An error callback
		// with no received data is then expected once the datagram is sent.
		a.SetConnectOnBind(true);
		a.Start();
		try {
			a.Send(Encoding.ASCII.GetBytes("anyone?"));
			WaitFor(() => a.Errors.Count > 0);
			Assert.NotEmpty(a.Errors);
			Assert.Empty(a.Received);
		} finally {
			a.Stop();
		}
		Udp c = new Udp();
		c.Start();
		try {
			// Names under the .invalid top-level domain never resolve, so setting the remote host
			// itself throws.
			Assert.Throws<ErrorCodeException>(() => c.SetRemoteHost("no-such-host.invalid"));
		} finally {
			c.Stop();
		}
	}

	class Client : ConnectionHandler {
		public readonly List<string> Events = new List<string>();
		public readonly System.IO.MemoryStream Response = new System.IO.MemoryStream();
		public byte[] ServerCertificate;
		public bool Refuse;
		void Add(string text) {
			lock (Events)
				Events.Add(text);
		}
		public override void OnConnected(int code, string description) {
			Add("connected " + code);
		}
		public override void OnDisconnected(int code, string description) {
			Add("disconnected " + code);
		}
		public override void OnError(int code, string description) {
			Add("error " + code + " " + description);
		}
		public override void OnStreamData(long streamId, byte[] data) {
			// In QUIC, stream ids divisible by 4 are client-opened bidirectional streams. Only the
			// request streams' data, ids 0 and 4 here, is collected.
			if (streamId % 4 == 0)
				lock (Response)
					Response.Write(data, 0, data.Length);
		}
		public override void OnStreamClosed(long streamId) {
			Add("closed " + streamId);
		}
		public override void OnSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept) {
			ServerCertificate = certificate;
			// Writing accept[0] decides whether the handshake goes on, and Refuse makes the client
			// reject the server certificate.
			accept[0] = !Refuse;
		}
		/// <summary>The handler's QuicConnection.</summary>
		public object Connection {
			// Reflection reads the private connection field, so the tests can drive QuicConnection
			// without a network.
			get { return typeof(ConnectionHandler).GetField("connection", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this); }
		}
		/// <summary>Stops the sender thread a failed Connect leaves polling for a next Connect.</summary>
		public void StopSender() {
			typeof(QuicConnection).GetMethod("StopSenderThread", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Connection, null);
		}
	}

	static int FreeUdpPort() {
		// The probe socket is disposed on return, so the port is free for the server or, in the
		// timeout test, unanswered.
		using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
			probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			return ((IPEndPoint)probe.LocalEndPoint).Port;
		}
	}

	static void Run(string file, string arguments, string directory) {
		using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file, arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardError = true }))
			process.WaitForExit();
	}

	// GET, or a POST whose body is bodyLength zero bytes, with the content-length gtlsserver checks the body against.
	static byte[] Http3Request(string authority, string path, int bodyLength) {
		System.IO.MemoryStream fields = new System.IO.MemoryStream();
		// The first four bytes differ only in their third byte, depending on whether a body
		// follows.
		fields.Write(new byte[] { 0, 0, (byte)(bodyLength > 0 ? 0xd4 : 0xd1), 0xd7 }, 0, 4);
		// Each field is written as a one-byte index, a one-byte length and the ASCII value. The
		// content-length is the decimal string, "0" for a GET.
		foreach (var field in new[] { Tuple.Create(0x50, authority), Tuple.Create(0x51, path), Tuple.Create(0x54, "" + bodyLength) }) {
			fields.WriteByte((byte)field.Item1);
			fields.WriteByte((byte)field.Item2.Length);
			fields.Write(Encoding.ASCII.GetBytes(field.Item2), 0, field.Item2.Length);
		}
		// A GET is 2 bytes plus the fields. A POST adds a 5-byte prefix and then bodyLength zero
		// bytes.
		byte[] frame = new byte[2 + fields.Length + (bodyLength > 0 ? 5 + bodyLength : 0)];
		frame[0] = 1;
		// The fields' length goes into a single byte after the leading byte 1.
		frame[1] = (byte)fields.Length;
		fields.ToArray().CopyTo(frame, 2);
		// After the fields, the byte at 2 + fields.Length stays zero. The next four bytes hold
		// bodyLength big-endian with its top bit set, because the shift count is 24 - 8 * i. For
		// 1500000 = 0x16E360 they are 0x80, 0x16, 0xE3 and 0x60.
		for (int i = 0; bodyLength > 0 && i < 4; i++)
			frame[3 + fields.Length + i] = (byte)((0x80000000u | (uint)bodyLength) >> 24 - 8 * i);
		return frame;
	}

	[Fact]
	public void QuicGetsAFileFromGtlsserver() {
		string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "htdocs"));
		// A GUID in the content makes a match in the response prove the file came from the server.
		string content = "Hello over QUIC " + Guid.NewGuid();
		System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "htdocs", "hello.txt"), content);
		Run("openssl", "req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=localhost", dir);
		int port = FreeUdpPort();
		// The server serves the htdocs folder over QUIC on the free port, using the key and
		// certificate openssl just wrote in the same directory.
		System.Diagnostics.Process server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gtlsserver", "-q -d htdocs 127.0.0.1 " + port + " key.pem cert.pem") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
		try {
			// The client starts after a fixed half-second pause, because the server's readiness is
			// not otherwise checked.
			Thread.Sleep(500);
			Client client = new Client();
			client.Config("ConnectionTimeout=10");
			client.Connect("127.0.0.1", port);
			Assert.True(client.IsConnected());
			Assert.Contains("connected 0", client.Events);
			// The certificate handed to OnSSLServerAuthentication must match the cert.pem the
			// server loaded.
			Assert.True(PacketUtil.CertificatesMatch(System.IO.File.ReadAllBytes(System.IO.Path.Combine(dir, "cert.pem")), client.ServerCertificate));
			long control = client.OpenStream(false);
			// Three fixed bytes go out on the stream opened with false before any request is sent.
			client.SendData(control, new byte[] { 0, 4, 0 }, false);
			long request = client.OpenStream(true);
			// The first stream opened with true gets id 0, which OnStreamData collects and whose
			// close event the test waits for.
			Assert.Equal(0, request);
			client.SendData(request, Http3Request("127.0.0.1:" + port, "/hello.txt", 0), true);
			WaitFor(() => client.Events.Contains("closed 0"));
			string body;
			lock (client.Response)
				body = Encoding.ASCII.GetString(client.Response.ToArray());
			// Contains is used because Response also holds the framing bytes around the body.
			Assert.Contains(content, body);
			// A body over 1 MiB goes whole with its FIN: gtlsserver answers only when it has all of it.
			client.Response.SetLength(0);
			client.SendData(client.OpenStream(true), Http3Request("127.0.0.1:" + port, "/hello.txt", 1500000), true);
			// The second request stream is id 4. The 1.5 MB body can take longer, so the wait
			// repeats up to four times.
			for (int i = 0; i < 4 && !client.Events.Contains("closed 4"); i++)
				WaitFor(() => client.Events.Contains("closed 4"));
			lock (client.Response)
				Assert.Contains(content, Encoding.ASCII.GetString(client.Response.ToArray()));
			client.Close();
			Assert.Contains("disconnected 0", client.Events);
			Assert.False(client.IsConnected());
			Client refusing = new Client { Refuse = true };
			refusing.Config("ConnectionTimeout=10");
			// Rejecting the server certificate makes Connect throw 1014. The sender thread left
			// running is then stopped by hand.
			Assert.Equal(1014, Assert.Throws<ErrorCodeException>(() => refusing.Connect("127.0.0.1", port)).GetErrorCode());
			refusing.StopSender();
		} finally {
			server.Kill();
			server.WaitForExit();
			System.IO.Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void QuicStreamClosesOnTheFrameThatCompletesIt() {
		Client client = new Client();
		object connection = client.Connection;
		((StreamManager)typeof(QuicConnection).GetField("streamManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection)).SetLocalMaxUni(2);
		QuicPacket packet = new QuicPacket();
		// The final 1-byte frame at offset 2 arrives before the bytes at offset 0. Stream 3 closes
		// only when the second frame fills the gap, and exactly one close event is raised.
		packet.AddFrame(new StreamFrame(3, 2, new byte[1], true));
		packet.AddFrame(new StreamFrame(3, 0, new byte[2], false));
		typeof(QuicConnection).GetMethod("ProcessPacket", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connection, new object[] { packet });
		Assert.Equal(new[] { "closed 3" }, client.Events);
		// A frame of the closed stream neither ends its packet nor fails when a packet carrying one is lost.
		packet = new QuicPacket();
		// A late frame for the already-closed stream 3 comes first in the packet. Stream 7 must
		// still close, so that frame must not stop processing.
		packet.AddFrame(new StreamFrame(3, 0, new byte[2], false));
		packet.AddFrame(new StreamFrame(7, 0, new byte[1], true));
		typeof(QuicConnection).GetMethod("ProcessPacket", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connection, new object[] { packet });
		Assert.Equal(new[] { "closed 3", "closed 7" }, client.Events);
		// Losing a packet that carries a closed stream's frame must not throw; the test passes if
		// ProcessLostPackets returns.
		OneRttPacket lost = new OneRttPacket();
		lost.AddFrame(new StreamFrame(3, 0, new byte[2], false));
		((QuicConnection)connection).ProcessLostPackets(new ObjectList { new SentPacketInfo(lost, 0) });
	}

	[Fact]
	public void QuicIgnoredRetryKeepsTheHandshakeState() {
		Client client = new Client();
		object connection = client.Connection;
		FieldInfo recovery = typeof(QuicConnection).GetField("lossRecovery", BindingFlags.NonPublic | BindingFlags.Instance), ids = typeof(QuicConnection).GetField("connectionIds", BindingFlags.NonPublic | BindingFlags.Instance);
		// The lossRecovery object and the destination id are taken before any Retry, so an ignored
		// Retry can be shown to replace neither.
		object before = recovery.GetValue(connection);
		byte[] destination = ((QuicConnectionIds)ids.GetValue(connection)).GetDestinationId();
		// A RETRY after the first one (state 2), and one whose integrity tag fails (state 1).
		foreach (int state in new[] { 2, 1 }) {
			typeof(QuicConnection).GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connection, state);
			// The zeroed 16-byte tag cannot pass an integrity check.
			RetryPacket retry = new RetryPacket { Scid = new byte[] { 1, 2, 3, 4 }, Token = new byte[4], Tag = new byte[16], Pseudo = new byte[] { 0xf0, 0, 0, 0, 1 } };
			typeof(QuicConnection).GetMethod("ProcessPacket", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connection, new object[] { retry });
			// Assert.Same checks identity, so even an equal replacement object would fail.
			Assert.Same(before, recovery.GetValue(connection));
			Assert.Same(destination, ((QuicConnectionIds)ids.GetValue(connection)).GetDestinationId());
		}
	}

	[Fact]
	public void QuicConnectToClosedPortTimesOut() {
		Client client = new Client();
		// Nothing answers on a freshly freed UDP port, so Connect fails with 201 after the short
		// timeout. The sender thread is then stopped.
		client.Config("ConnectionTimeout=2");
		ErrorCodeException error = Assert.Throws<ErrorCodeException>(() => client.Connect("127.0.0.1", FreeUdpPort()));
		Assert.Equal(201, error.GetErrorCode());
		Assert.False(client.IsConnected());
		client.StopSender();
	}
}
