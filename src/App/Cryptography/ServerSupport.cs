// The other halves of the TCP server classes (ListenerBase, ConnectionServer, WebServer, SocketConnection, KerberosLogger's base),
// the observer and event-sink interfaces the server raises its events on, and the helpers these files call.
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace App.Cryptography {
	/// <summary>The connection events of a ConnectionServer; every call names the connection by its id ("0" for the server itself).</summary>
	interface IServerObserver {
		/// <summary>A client asks to connect; accept[0] holds the verdict of the allow and block lists and may be changed.</summary>
		void OnConnectionRequest(string host, int port, bool[] accept);
		/// <summary>The connection reports its connect result (code 0 = connected).</summary>
		void OnConnected(string connectionId, int code, string description);
		/// <summary>The connection is ready to send more data.</summary>
		void OnReadyToSend(string connectionId);
		/// <summary>Data came in; lineComplete is false for a part of a longer line.</summary>
		void OnDataIn(string connectionId, byte[] data, bool lineComplete);
		/// <summary>The connection has closed and left the server.</summary>
		void OnDisconnected(string connectionId, int code, string description);
		void OnError(string connectionId, int code, string description);
	}

	/// <summary>The certificate and log events of a ConnectionServer's connections.</summary>
	interface IServerEventSink {
		void OnLog(string connectionId, string message);
		void OnCertificate(string connectionId, byte[] certificate, string subject, string issuer, string status, bool[] accept);
		void Q(string connectionId, string entity, string distinguishing, int[] lineRange, string[] xPaths, string[] xsls, string[] xsltParams);
	}

	/// <summary>What a connection hands to its server under its own id whatever id it is given.</summary>
	interface ICertificateValidator {
		void SendRecord(string endpoint, byte[] certificate, string subject, string issuer, string status, bool[] accept);
		void SendText(string endpoint, string message);
		void SendEnvelope(string endpoint, string entity, string distinguishing, int[] lineRange, string[] xPaths, string[] xsls, string[] xsltParams);
	}

	abstract partial class ListenerBase {
		protected bool listening;
		protected Socket listenSocket;
		protected Thread listenerThread;
		protected string localHost = "";
		protected int localPort;
		protected int backlog;
		/// <summary>Ports tried in turn when the bind fails; null or empty means only LocalPort.</summary>
		protected int[] alternatePorts;
		protected bool exclusiveAddress, useBackgroundThread = true, useDefaultHostName, allowDefaultHost = true;

		protected ListenerBase(object owner, object context) : base(owner, context) {
		}

		/// <summary>Whether another client may be accepted now.</summary>
		protected internal abstract bool HasCapacity();
		/// <summary>Takes over an accepted socket; false closes it.</summary>
		protected internal abstract bool TryAcceptConnection(Socket socket);

		/// <summary>The port after current in ports (the first when current is not among them); -1 when the list is empty.</summary>
		protected internal int NextAlternatePort(int[] ports, int current) {
			if (ports == null || ports.Length == 0)
				return -1;
			int at = Array.IndexOf(ports, current);
			return ports[(at + 1) % ports.Length];
		}
	}

	partial class ConnectionServer {
		int maxConnections, dhGroupBits, defaultIdleTimeout, logLevel, defaultConnectionTimeout, defaultMaxLineLength;
		Hashtable connections;
		ObjectList connectedIds;
		string allowedClients = "", blockedClients = "";
		byte[] defaultEol;
		bool defaultSingleLineMode, isStopping, requireClientCertificate, I, l;
		SecurityContext securityContext;
		IServerObserver socketObserver;
		IServerEventSink eventSink;

		/// <summary>The owner receives the events: as IServerObserver, IServerEventSink, or both.</summary>
		public ConnectionServer(object owner, object context) : base(null, context) {
			socketObserver = owner as IServerObserver;
			eventSink = owner as IServerEventSink;
			Start();
		}

		/// <summary>The ALPN protocols the server offers; each accepted connection takes them over.</summary>
		object AlpnProtocols {
			get { return ApplyOption(new ConfigRequest("ALPNExtension")); }
		}
	}

	sealed partial class WebServer {
		bool running;
		readonly OAuthFlow flow;
		/// <summary>The request line being collected.</summary>
		readonly CharBuffer requestLine = new CharBuffer();

		/// <summary>The web server of an OAuthFlow, which receives the request paths.</summary>
		public WebServer(OAuthFlow owner, object context) : base(null, context) {
			flow = owner;
		}
	}

	sealed partial class SocketConnection {
		ConnectionServer handler;
		string connectionId;
		int handshakeStage;
		bool requireClientCertificate;
		byte[] N;

		/// <summary>The lock this connection shares with its server.</summary>
		internal object GetSharedLock() {
			return SyncRoot;
		}
	}

	/// <summary>Base of the loggers that hand another component's log lines on.</summary>
	abstract partial class LoggerBase {
		/// <summary>Made as the library's components are, with an owner and a lock object; a logger needs neither.</summary>
		protected LoggerBase(object owner, object context) {
		}
		public abstract void LogEvent(int level, string message, string details);
		public abstract void LogDetail(int direction, string description);
	}

	sealed partial class KerberosLogger {
		HttpRequester logger;
	}

	abstract partial class ConnectionBase {
		/// <summary>IdleTimeout in seconds.</summary>
		internal int GetIdleTimeout() {
			return IdleTimeout;
		}
		internal void SetIdleTimeout(int seconds) {
			IdleTimeout = seconds;
		}
		/// <summary>The ALPN protocols offered in the TLS handshake.</summary>
		internal void SetOfferedAlpnProtocols(object protocols) {
			ApplyOption(new ConfigRequest("ALPNExtension=" + protocols));
		}
		/// <summary>The thread that receives events.</summary>
		internal object GetEventThread() {
			return EventThread;
		}
		internal void SetEventThread(object thread) {
			EventThread = thread;
		}
		/// <summary>Sets the culture name (GetCultureName) events run under.</summary>
		internal void SetCultureName(string name) {
			cultureName = name ?? "";
		}
		/// <summary>Sets the UI culture name (GetUICultureName) events run under.</summary>
		internal void SetUICultureName(string name) {
			uiCultureName = name ?? "";
		}
		/// <summary>Parses a whole number; error 201 when the text is not one.</summary>
		internal int ParseInt(string value) {
			int result;
			if (!int.TryParse((value ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result))
				throw new ErrorCodeException(201, "Invalid number: " + value);
			return result;
		}
	}

	sealed partial class ConfigRequest {
		/// <summary>The connection id or index given in brackets after the name ("Name[id]"), or "".</summary>
		internal string GetArgument() {
			return argument;
		}
		internal int ParseIndex() {
			int index;
			return int.TryParse(argument, out index) ? index : -1;
		}
	}

	static partial class DictionaryUtil {
		internal static int CountOf(Hashtable table) {
			return table.Count;
		}
		internal static IEnumerator KeysOf(Hashtable table) {
			return table.Keys.GetEnumerator();
		}
		/// <summary>The addresses of a host name; none when it does not resolve.</summary>
		internal static string[] GetHostAddresses(string host) {
			try {
				return Array.ConvertAll(Dns.GetHostAddresses(host), address => address.ToString());
			} catch (SocketException) {
				return new string[0];
			}
		}
		internal static string GetLocalHost(Socket socket) {
			return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
		}
		internal static int GetLocalPort(Socket socket) {
			return ((IPEndPoint)socket.LocalEndPoint).Port;
		}
		internal static string GetHostName() {
			return Dns.GetHostName();
		}
	}

	static partial class PacketUtil {
		internal static string[] SplitOn(string text, string separator) {
			return Split(text, separator, false);
		}
	}

	static class HostMatcher {
		/// <summary>Whether host matches pattern, in which * stands for any run of characters and ? for one; case is ignored.</summary>
		internal static bool Matches(string host, string pattern) {
			string expression = "^" + System.Text.RegularExpressions.Regex.Escape(pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			return System.Text.RegularExpressions.Regex.IsMatch(host ?? "", expression, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		}
	}

	static class LocalAddressProvider {
		/// <summary>The first IPv4 address of this host that is not loopback, else the loopback address.</summary>
		internal static IPAddress GetDefaultAddress() {
			try {
				foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
					if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
						return address;
			} catch (SocketException) {
			}
			return IPAddress.Loopback;
		}
	}

	/// <summary>The library-wide switch for diagnostic logging, on while any server logs (LogLevel above 0).</summary>
	static class LogWriter {
		internal static bool Enabled;
		internal static void SetEnabled(bool on) {
			Enabled = on;
		}
	}
}
