// ConnectionServer on 127.0.0.1 with TcpClient peers: two clients at once, events by connection id, send and close, refusals, a stop from the accept thread, a short first message, TLS.
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using App.Cryptography;
using Xunit;

public class ServerTests {
	/// <summary>Records the server's connect, data and disconnect events as "kind id [text]".</summary>
	internal sealed class Observer : IServerObserver {
		public readonly List<string> Events = new List<string>();
		/// <summary>Run on the accept thread when a client is offered.</summary>
		public Action Accepting;
		/// <summary>
		/// PulseAll runs under the same lock, so a waiter in Await wakes at once instead of after
		/// its 100 ms wait.
		/// </summary>
		void Add(string line) {
			lock (Events) {
				Events.Add(line);
				Monitor.PulseAll(Events);
			}
		}
		/// <summary>
		/// The accept flag is left as the server passed it in; only the optional hook runs.
		/// </summary>
		public void OnConnectionRequest(string host, int port, bool[] accept) {
			if (Accepting != null)
				Accepting();
		}
		public void OnConnected(string id, int code, string description) {
			Add("connect " + id);
		}
		public void OnReadyToSend(string id) {
		}
		public void OnDataIn(string id, byte[] data, bool lineComplete) {
			Add("data " + id + " " + Encoding.ASCII.GetString(data));
		}
		public void OnDisconnected(string id, int code, string description) {
			Add("disconnect " + id);
		}
		public void OnError(string id, int level, string message) {
		}
		/// <summary>Waits up to 10 s for an event starting with prefix; returns it.</summary>
		public string Await(string prefix) {
			DateTime end = DateTime.Now.AddSeconds(10);
			lock (Events)
				for (; ; ) {
					string found = Events.Find(e => e.StartsWith(prefix, StringComparison.Ordinal));
					if (found != null)
						return found;
					Assert.True(DateTime.Now < end, "no event " + prefix + " in: " + string.Join(" | ", Events));
					Monitor.Wait(Events, 100);
				}
		}
	}

	static TcpClient Client(int port, string line) {
		// The line goes out at once with no terminator. The 10 s receive timeout keeps the tests'
		// reads from blocking without end.
		TcpClient client = new TcpClient("127.0.0.1", port);
		client.ReceiveTimeout = 10000;
		byte[] data = Encoding.ASCII.GetBytes(line);
		client.GetStream().Write(data, 0, data.Length);
		return client;
	}

	/// <summary>Whether the server closed the client (end of stream or reset) without sending anything.</summary>
	static bool Refused(TcpClient client) {
		// A read of 0 is an orderly close; an IOException from a reset counts as a refusal too.
		try {
			return client.GetStream().Read(new byte[16], 0, 16) == 0;
		} catch (System.IO.IOException) {
			return true;
		}
	}

	[Fact]
	public void ServesTwoClientsByIdAndRefusesBlockedHostsAndOverflow() {
		Observer observer = new Observer();
		ConnectionServer server = new ConnectionServer(observer, new object());
		server.SetLocalHost("127.0.0.1");
		server.SetListening(true);
		try {
			int port = server.GetLocalPort();
			using (TcpClient first = Client(port, "one"))
			using (TcpClient second = Client(port, "two")) {
				string dataOne = null, dataTwo = null;
				DateTime end = DateTime.Now.AddSeconds(10);
				// Data events have the form "data <id> text", so the ids are the second token.
				// Both must arrive before the loop ends, or 10 s pass.
				lock (observer.Events)
					while (((dataOne = observer.Events.Find(e => e.EndsWith(" one"))) == null || (dataTwo = observer.Events.Find(e => e.EndsWith(" two"))) == null) && DateTime.Now < end)
						Monitor.Wait(observer.Events, 100);
				string idOne = dataOne.Split(' ')[1], idTwo = dataTwo.Split(' ')[1];
				Assert.NotEqual(idOne, idTwo);
				observer.Await("connect " + idOne);
				observer.Await("connect " + idTwo);

				server.SendString(idOne, "bye");
				byte[] reply = new byte[3];
				for (int read = 0; read < 3;)
					read += first.GetStream().Read(reply, read, 3 - read);
				Assert.Equal("bye", Encoding.ASCII.GetString(reply));
				// Closing one id must raise its disconnect event and end the client's stream,
				// while the other connection stays open.
				server.CloseConnection(idOne);
				observer.Await("disconnect " + idOne);
				Assert.Equal(0, first.GetStream().Read(reply, 0, 3));
				Assert.Null(observer.Events.Find(e => e == "disconnect " + idTwo));

				// The wildcard entry 127.0.0.* covers the loopback client, so it is refused.
				server.ApplyOption(new ConfigRequest("BlockedClients=10.0.0.1, 127.0.0.*"));
				using (TcpClient blocked = Client(port, "three"))
					Assert.True(Refused(blocked));
				server.ApplyOption(new ConfigRequest("BlockedClients="));
				// The second client is still connected, so a limit of 1 refuses the next one.
				server.ApplyOption(new ConfigRequest("MaxConnections=1"));
				using (TcpClient overflow = Client(port, "four"))
					Assert.True(Refused(overflow));
				// Neither refused client's text may reach the observer.
				Assert.Null(observer.Events.Find(e => e.EndsWith(" three") || e.EndsWith(" four")));
			}
		} finally {
			server.SetListening(false);
		}
	}

	[Fact]
	public void AHandlerOnTheAcceptThreadStopsListening() {
		Observer observer = new Observer();
		ConnectionServer server = new ConnectionServer(observer, new object());
		ManualResetEvent stopped = new ManualResetEvent(false);
		// SetListening(false) is called from the accept thread inside OnConnectionRequest. The
		// event is set only if that call returns there.
		observer.Accepting = () => {
			server.SetListening(false);
			stopped.Set();
		};
		server.SetLocalHost("127.0.0.1");
		server.SetListening(true);
		using (Client(server.GetLocalPort(), "one"))
			Assert.True(stopped.WaitOne(10000));
	}

	[Fact]
	public void AFirstMessageUnderFourBytesIsPassedOn() {
		Observer observer = new Observer();
		// The connection is built directly under a server with the id "id" and no socket, so
		// NotifyData can be fed bytes by hand.
		SocketConnection connection = new SocketConnection(new ConnectionServer(observer, new object()), null, new object(), "id");
		connection.SetSslStartMode(1);
		connection.NotifyData(new byte[] { 20 }, false);
		Assert.Equal("data id \u0014", observer.Await("data "));
	}

	[Fact]
	public void ServesTlsWithAPfxCertificate() {
		using (CertificateStoreTests files = new CertificateStoreTests()) {
			// The helper runs openssl in its own folder, and P gives a file's path there. The PFX
			// password matches the one passed to the server.
			files.Ssl("pkcs12 -export -inkey rsa.key -in rsa.crt -passout pass:secret -out store.pfx");
			string own = new X509Certificate2(files.P("rsa.crt")).GetCertHashString();
			Observer observer = new Observer();
			ConnectionServer server = new ConnectionServer(observer, new object());
			server.SetLocalHost("127.0.0.1");
			server.SetSslStartMode(1);
			// The first argument is the certificate file's path as UTF-8 bytes, with the PFX
			// password "secret".
			server.SetServerCertificate(new Certificate(2, Encoding.UTF8.GetBytes(files.P("store.pfx")), "secret", "*"));
			server.SetListening(true);
			try {
				using (TcpClient client = new TcpClient("127.0.0.1", server.GetLocalPort()))
				using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => certificate.GetCertHashString() == own)) {
					client.ReceiveTimeout = 10000;
					ssl.AuthenticateAsClient("rsa.example");
					ssl.Write(Encoding.ASCII.GetBytes("hello"));
					string data = observer.Await("data "), id = data.Split(' ')[1];
					// The data event carries the decrypted text, and its id is used to answer
					// through TLS.
					Assert.Equal("data " + id + " hello", data);
					server.SendString(id, "bye");
					byte[] reply = new byte[3];
					Assert.Equal(3, ssl.Read(reply, 0, 3));
					Assert.Equal("bye", Encoding.ASCII.GetString(reply));
				}
			} finally {
				server.SetListening(false);
			}
		}
	}
}
