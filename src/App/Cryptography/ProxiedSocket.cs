
/*
 * Wraps a TCP connection in a client socket that can reach its target directly or through a proxy,
 * then may run a TLS handshake before reporting the connection as up. The proxy can be an HTTP
 * CONNECT proxy (basic, digest, NTLM or Negotiate), SOCKS4, SOCKS4a or SOCKS5. ConnectInternal and
 * ConnectCore set connectionState to 1 and open the socket. OnConnected sends the first proxy
 * request, ProcessIncoming feeds each reply to the parser for the firewall type, and
 * OnTunnelEstablished hands over to CompleteConnection, which negotiates TLS by
 * effectiveSslStartMode and calls NotifyConnectResult to reach state 2. Once connected,
 * ProcessIncoming serves ReadUntil, an output stream or framed delivery to the listener. Callbacks
 * raised off EventThread are queued on eventRouter while the caller waits in WaitForEvents.
 */
namespace App.Cryptography {
	internal class ProxiedSocket : ServerContext, IConnectionSink {
		/// <summary>
		/// Messages for SOCKS5 reply codes, indexed directly by the reply byte.
		/// ProcessSocks5Response looks up socks5Errors[code], so code 5 gives "Connection
		/// refused.", and a code above 8 throws inside the lookup and is reported as "Unassigned"
		/// instead.
		/// </summary>
		private static string[] socks5Errors;

		/// <summary>
		/// Messages for SOCKS4 reply codes, indexed by the code minus 90 in ProcessSocks4Response.
		/// Code 91 maps to index 1, "Request rejected or failed."; a code outside 90 to 93 fails
		/// the lookup and is reported as "&lt;not known&gt;".
		/// </summary>
		private static string[] socks4Errors;

		/// <summary>
		/// Cached answer of IsTls13Supported shared by all instances: -1 until first checked (the
		/// static constructor sets it), then 1 or 0, so ConfigureSslProvider queries the platform
		/// version only while it is still -1.
		/// </summary>
		private static int tls13Support;

		/// <summary>
		/// Connection state: 0 disconnected, 1 connecting (proxy handshake and TLS negotiation
		/// included, until NotifyConnectResult), 2 connected, 3 disconnecting. Most setters that
		/// change the endpoint or the proxy accept a change only in state 0 or 3.
		/// </summary>
		private int connectionState = 0;

		/// <summary>
		/// Position within the current proxy handshake, with a meaning per firewall type. For
		/// SOCKS5 it is 1 for the greeting reply, 2 for the credentials reply, 3 for the request
		/// reply header and 4 for the address tail; the digest and NTLM parsers use it to walk
		/// status line, headers, body and chunk sizes. ConnectCore resets it to 0.
		/// </summary>
		private int firewallStep = 0;

		/// <summary>
		/// 1 when the current ConnectCore call blocks until the state changes, 2 when it returns at
		/// once. On a handshake error, OnConnected and ProcessIncoming set connectionState to 0
		/// directly only in mode 1.
		/// </summary>
		private int connectMode = 0;

		/// <summary>
		/// What the caller asked for. The socket's receiving flag follows it only while connected;
		/// CompleteConnection switches receiving off during setup and then reapplies this value.
		/// </summary>
		private bool readEnabled = true;

		private byte[] eol = ConnectionBase.EmptyBytes;

		/// <summary>
		/// maxLineLength, with eol and singleLineMode, makes up the user's line settings. Proxy
		/// handshakes overwrite the socket's own limits (2, 5 or 8 bytes for SOCKS replies, for
		/// instance), and RestoreLineSettings copies these values back once the connection
		/// completes.
		/// </summary>
		private int maxLineLength = 2048;

		private bool singleLineMode = false;

		private int remotePort = 0;

		private string remoteHost = "";

		/// <summary>
		/// Filled from the first SOCKS5 BIND reply by ProcessSocks5Address. An empty boundLocalHost
		/// is also how that method tells the first BIND reply from the second.
		/// </summary>
		protected internal int boundLocalPort = 0;

		protected internal string boundLocalHost = "";

		/// <summary>
		/// Set by RaiseReadyToSend after each successful connect and cleared by ClearReadyToSend;
		/// IsReadyToSend only reports it.
		/// </summary>
		protected internal bool readyToSend = false;

		/// <summary>
		/// Address text assembled across the two reads of a SOCKS5 reply. null means no BIND
		/// address is pending, which ProcessSocks5Address treats as a CONNECT success;
		/// ReadSocks5AddressType seeds it with the first address byte only when useSocksBind is
		/// set.
		/// </summary>
		private string socksBoundAddress = "";

		/// <summary>
		/// Constructor for an outgoing connection: no accepted socket is passed, so remoteHost and
		/// remotePort stay empty until SetRemoteHost and SetRemotePort or ConnectToHost fill them.
		/// </summary>
		public ProxiedSocket(object owner, object context) : this(owner, (System.Net.Sockets.Socket) null, context) {
		}

		/// <summary>
		/// Transport for all reads and writes. The constructor always creates a TcpConnection, and
		/// several option handlers and ApplyOption branches cast to that type.
		/// </summary>
		protected ISocketConnection socket = null;

		protected internal string domain = "";

		/// <summary>
		/// Created lazily by GetNtlmToken and kept across the exchange, so the token answering the
		/// proxy's challenge is built by the same authenticator that built the first one.
		/// </summary>
		private NtlmAuthenticator ntlm = null;

		/// <summary>
		/// Passed to the authenticator's SetReuseNtResponse each time GetNtlmToken builds a token.
		/// </summary>
		private bool noLmResponse = true;

		protected internal bool useSystemSspi = false;

		/// <summary>
		/// The constructor sets it on Win32NT 6.1 or later, but ResetState sets it back to false.
		/// GetNtlmToken reads it only when it first creates the authenticator.
		/// </summary>
		protected internal bool extendedProtection = false;

		protected internal int pendingLinger = 0;

		private string kerberosSpn = "";

		/// <summary>
		/// Proxy settings. SetFirewallSettings can set this to null, so readers check for null, and
		/// the Firewall options in ApplyOption create a fresh object when it is missing.
		/// </summary>
		protected internal FirewallSettings firewall = new FirewallSettings();

		/// <summary>
		/// Extra bytes sent with the proxy CONNECT request. Stored as a copy and changeable only in
		/// state 0 or 3.
		/// </summary>
		private byte[] connectPayload = ConnectionBase.EmptyBytes;

		/// <summary>
		/// The socket's single-line mode and terminator as OnConnected found them before the proxy
		/// handshake changed them; the digest and NTLM parsers put them back when the tunnel is up.
		/// </summary>
		private bool savedSingleLineMode = false;

		private byte[] savedEol = ConnectionBase.EmptyBytes;

		/// <summary>
		/// Holds the parsed Proxy-Authenticate challenge between the first and second digest
		/// CONNECT; OnConnected resets it before each attempt.
		/// </summary>
		private DigestAuthenticator digest = new DigestAuthenticator();

		/// <summary>
		/// Hosts checked by ProxyChecker.IsBypassed in ConnectCore; a matching target disables the
		/// proxy for that connection.
		/// </summary>
		private string proxyExceptions = "";

		/// <summary>
		/// Shared scratch buffer. After the connect, ReadUntil collects the awaited data here;
		/// during the handshake, the digest and NTLM parsers collect proxy lines here. ConnectCore
		/// clears it at the start of each connect.
		/// </summary>
		private GrowableByteBuffer lineBuffer = new GrowableByteBuffer();

		/// <summary>
		/// Holds the HTTP proxy status line while it arrives in pieces, and the NTLM challenge text
		/// taken from the Proxy-Authenticate header.
		/// </summary>
		private GrowableByteBuffer authBuffer = new GrowableByteBuffer();

		/// <summary>
		/// Body length of the proxy's 401 or 407 reply, and bytes counted so far in contentRead.
		/// For chunked replies it holds the size of the current chunk, parsed from hex.
		/// </summary>
		private int contentLength = 0;

		private int contentRead = 0;

		private bool chunked = false;

		/// <summary>
		/// First line of the HTTP proxy reply. OnConnected sets it to null so
		/// ProcessHttpProxyResponse knows the line is still being collected; once set, byte 9 is
		/// the first digit of the status, as in "HTTP/1.0 200".
		/// </summary>
		private byte[] proxyStatusLine = ConnectionBase.EmptyBytes;

		/// <summary>
		/// Makes the SOCKS5 step send BIND instead of CONNECT; changeable only in state 0 or 3.
		/// </summary>
		private bool useSocksBind = false;

		/// <summary>
		/// Queues callbacks that arrive off EventThread so they run on it; set to null when the
		/// object is disposed.
		/// </summary>
		private EventRouter eventRouter = null;

		/// <summary>
		/// When true, LogEvent also marshals status messages to EventThread; ApplyOption sets it
		/// under either of two option names.
		/// </summary>
		private bool syncStatusEvents = false;

		/// <summary>
		/// Receives incoming data while connected and no ReadUntil is waiting. A write failure is
		/// stored as LastError and not thrown.
		/// </summary>
		private ByteSource outputStream = null;

		protected internal bool closeStreamAfterTransfer = true;

		/// <summary>
		/// When true, turning single-line mode on also stops reading, through
		/// SetReadEnabled(false).
		/// </summary>
		private bool keepReading = true;

		/// <summary>
		/// True while SendFile runs, so GetBytesAvailable reports fileBytesSent instead of the
		/// socket's pending bytes; SendStream and SendInternal clear it.
		/// </summary>
		private bool sendingFile = false;

		private bool suppressErrors = false;

		private bool spareFlag = false;

		private int fileBytesSent = 0;

		/// <summary>
		/// Seconds. When above 0, a blocking connect uses it in place of Timeout, and
		/// CompleteConnection uses it as the TLS wait.
		/// </summary>
		private int connectionTimeout = 0;
		internal int cipherStrength = 40;

		internal int securityFlags = 0;

		internal int certChainFlags = 0;

		/// <summary>
		/// True only inside NegotiateSsl. The blocking loop in ConnectCore keeps pumping events
		/// while it is set, even after the state has changed.
		/// </summary>
		private bool negotiating = false;

		/// <summary>
		/// Most recent resumable session captured after a handshake; disposed when a different
		/// session replaces it and in ReleaseReferences.
		/// </summary>
		private object previousSession = null;

		public string sslAlgorithms = "*";

		/// <summary>
		/// Protocol bit mask handed to the secure channel. SetSslEnabledProtocols also mirrors into
		/// Options bit 2 whether all the bits in 12288 are set, the same mask ConfigureSslProvider
		/// checks before its TLS 1.3 test.
		/// </summary>
		public int enabledProtocols = 4032;

		public int preferredDhGroupBits = 2048;

		private Certificate currentCertificate = null;

		private SecurityContext securityContext = null;

		/// <summary>
		/// Resumable session from the last handshake, handed to the next channel. NegotiateSsl
		/// drops it when its type does not suit the chosen security API.
		/// </summary>
		private object session = null;

		private string tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";

		private string tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";

		private string alpnProtocols = "";

		private string negotiatedAlpn = "";

		private string caCerts = "";

		private string serverCaCerts = "";

		private bool allowWeakDhKeys = false;

		private bool logSslPackets = false;

		private bool sslDebugEnabled = false;

		private byte[] sslExtensions = ConnectionBase.EmptyBytes;

		private string sslKeyLogFile = "";

		private SslCertFilter certFilter = new SslCertFilter();

		private string tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";

		private string tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";

		private string tls13KeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";

		public string sslProviderName = "*";

		/// <summary>
		/// ValidateServerCertificate compares the received certificate against this one and
		/// remoteCertificate; either may hold ProtocolConstants.AnyCertificate to accept any
		/// server.
		/// </summary>
		private Certificate trustedServerCertificate = null;

		protected internal Certificate remoteCertificate = null;

		protected internal Certificate serverCertificate = null;

		/// <summary>
		/// 0, 1 or 2, checked by SetSslProvider. ConfigureSslProvider turns it into Options bits
		/// before each handshake, and value 1 requires UsePlatformSecurity.
		/// </summary>
		protected internal int sslProvider = 0;

		private bool ignoreUnsupportedTlsVersions = false;

		/// <summary>
		/// TLS progress marker. The handshake callbacks set 3 when done, which NegotiateSsl and
		/// TryFinishConnect wait for; CompleteConnection reads 1 and 2 when the start mode is 2.
		/// Reset to 0 on each connect and on disconnect.
		/// </summary>
		protected internal int connectPhase = 0;

		/// <summary>
		/// Requested TLS start mode. 3, the default, means no TLS, as IsSslEnabled reports; changes
		/// are refused while connecting or connected.
		/// </summary>
		private int sslStartMode = 3;

		/// <summary>
		/// Mode that CompleteConnection actually uses, derived by ResolveSslStartMode at the start
		/// of each connect.
		/// </summary>
		protected internal int effectiveSslStartMode = 3;

		private bool sslClientMode = true;

		private bool useDefaultCredentials = false;

		private bool reuseSslSession = false;

		private bool includeCertChain = false;

		private bool includeCertChainInternal = true;

		private bool acceptAnyServerCert = false;

		private bool enableRenegotiation = true;

		/// <summary>
		/// Optional second receiver, set when the event target implements IConnectionSink. It gets
		/// LogInfo messages and the final say in ValidateServerCertificate.
		/// </summary>
		private IConnectionSink sink = null;

		private bool allowPlatformAes = true;

		private string sslServerName = "";

		/// <summary>
		/// Result slot for ReadUntil. null means a read is waiting, so ProcessIncoming collects
		/// data in lineBuffer; any other value, the initial empty string included, sends data to
		/// outputStream instead.
		/// </summary>
		protected internal string readResult = "";

		private string readEncoding = null;

		/// <summary>
		/// Receives the events raised by the Notify methods; each of them does nothing when this is
		/// null.
		/// </summary>
		private IConnectionListener listener = null;

		protected internal bool raiseProxyReadErrors = true;

		private bool useNtlmV2 = false;

		private bool maskSensitive = true;

		/// <summary>
		/// When set, ProcessIncoming writes bufferChunkSize bytes of each block instead of
		/// data.Length, and DeliverFrames sets bufferChunkSize to the size of each piece it
		/// delivers.
		/// </summary>
		public bool reduceMemoryAllocation = false;

		public int bufferChunkSize = 0;

		protected internal string kerberosKdc = "";

		/// <summary>
		/// Byte count that completes a ReadUntil without a line end; 0 means only a complete line
		/// does.
		/// </summary>
		private int readLength = 0;

		/// <summary>
		/// When above 0, ProcessIncoming hands data to DeliverFrames, which cuts it into pieces of
		/// this size; 0 or less delivers each block as received.
		/// </summary>
		private int frameSize = 0;

		private GrowableByteBuffer frameBuffer = new GrowableByteBuffer();

		private bool framing = false;

		private string httpErrorEncoding = "UTF-8";

		private string caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";

		private bool revocationCheck = true;

		private bool spareOption = false;

		/// <summary>
		/// Builds the connection around an accepted socket, or a fresh one when acceptedSocket is
		/// null. The owner becomes listener and/or sink by the interfaces it implements, and the
		/// remote endpoint is copied from an accepted socket.
		/// </summary>
		public ProxiedSocket(object owner, System.Net.Sockets.Socket acceptedSocket, object context) : base(context) {
			this.SetEventTarget(owner);
			sslStartMode = 3;
			eventRouter = new EventRouter(this);
			socket = new TcpConnection(this, acceptedSocket, context);
			if (acceptedSocket != null) {
				remoteHost = DictionaryUtil.GetRemoteHost(acceptedSocket);
				remotePort = DictionaryUtil.GetRemotePort(acceptedSocket);
			}
			// Extended protection starts on for Win32NT from version 6.1: Major above 6, or Major
			// 6 with Minor above 0. Version 6.0 leaves it off and 10.0 turns it on.
			if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT && (System.Environment.OSVersion.Version.Major > 6 || System.Environment.OSVersion.Version.Major == 6 && System.Environment.OSVersion.Version.Minor > 0)) {
				extendedProtection = true;
			}
		}
		/// <summary>
		/// Puts every setting ResetState covers back to its default; the socket, listener, sink and
		/// router are kept.
		/// </summary>
		public virtual void Start() {
			ResetState();
		}
		/// <summary>
		/// Resets connection state and settings to the values the field initializers give, except
		/// extendedProtection, which goes to false even where the constructor turned it on. Some
		/// settings, such as certFilter, sslKeyLogFile, sslExtensions, sslProvider and
		/// maskSensitive, keep their values.
		/// </summary>
		protected internal virtual void ResetState() {
			connectionState = 0;
			firewallStep = 0;
			connectMode = 0;
			readEnabled = true;
			eol = ConnectionBase.EmptyBytes;
			maxLineLength = 2048;
			singleLineMode = false;
			remotePort = 0;
			remoteHost = "";
			boundLocalPort = 0;
			boundLocalHost = "";
			readyToSend = false;
			socksBoundAddress = "";
			domain = "";
			ntlm = null;
			noLmResponse = true;
			useSystemSspi = false;
			extendedProtection = false;
			pendingLinger = 0;
			kerberosSpn = "";
			firewall = new FirewallSettings();
			connectPayload = ConnectionBase.EmptyBytes;
			savedSingleLineMode = false;
			savedEol = ConnectionBase.EmptyBytes;
			digest = new DigestAuthenticator();
			proxyExceptions = "";
			lineBuffer = new GrowableByteBuffer();
			authBuffer = new GrowableByteBuffer();
			contentLength = 0;
			contentRead = 0;
			chunked = false;
			proxyStatusLine = ConnectionBase.EmptyBytes;
			useSocksBind = false;
			syncStatusEvents = false;
			outputStream = null;
			closeStreamAfterTransfer = true;
			keepReading = true;
			sendingFile = false;
			suppressErrors = false;
			spareFlag = false;
			fileBytesSent = 0;
			connectionTimeout = 0;
			IdleTimeout = 0;
			LastActivity = 0L;
			cipherStrength = 40;
			securityFlags = 0;
			certChainFlags = 0;
			negotiating = false;
			previousSession = null;
			sslAlgorithms = "*";
			enabledProtocols = 4032;
			preferredDhGroupBits = 2048;
			this.currentCertificate = null;
			securityContext = null;
			session = null;
			tls12SignatureAlgorithms = "sha512-ecdsa,sha512-rsa,sha512-dsa,sha384-ecdsa,sha384-rsa,sha384-dsa,sha256-ecdsa,sha256-rsa,sha256-dsa,sha224-ecdsa,sha224-rsa,sha224-dsa,sha1-ecdsa,sha1-rsa,sha1-dsa";
			tls12SupportedGroups = "ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1";
			alpnProtocols = "";
			negotiatedAlpn = "";
			caCerts = "";
			serverCaCerts = "";
			allowWeakDhKeys = false;
			logSslPackets = false;
			sslDebugEnabled = false;
			tls13SignatureAlgorithms = "rsa_pss_sha256,rsa_pss_sha384,rsa_pss_sha512,rsa_pkcs1_sha256,rsa_pkcs1_sha384,rsa_pkcs1_sha512,ecdsa_secp256r1_sha256,ecdsa_secp384r1_sha384,ecdsa_secp521r1_sha512,ed25519,ed448";
			tls13SupportedGroups = "ecdhe_x25519,ecdhe_x448,ecdhe_secp256r1,ecdhe_secp384r1,ecdhe_secp521r1,ffdhe_2048,ffdhe_3072,ffdhe_4096,ffdhe_6144,ffdhe_8192";
			tls13KeyShareGroups = "ecdhe_x25519,ecdhe_secp256r1,ecdhe_secp384r1,ffdhe_2048,ffdhe_3072";
			sslProviderName = "*";
			trustedServerCertificate = null;
			remoteCertificate = null;
			serverCertificate = null;
			connectPhase = 0;
			sslStartMode = 3;
			effectiveSslStartMode = 3;
			sslClientMode = true;
			useDefaultCredentials = false;
			reuseSslSession = false;
			includeCertChain = false;
			includeCertChainInternal = true;
			acceptAnyServerCert = false;
			this.enableRenegotiation = true;
			this.allowPlatformAes = true;
			sslServerName = "";
			readResult = "";
			readEncoding = null;
			raiseProxyReadErrors = true;
			useNtlmV2 = false;
			kerberosKdc = "";
			readLength = 0;
			frameSize = 0;
			frameBuffer = new GrowableByteBuffer();
			httpErrorEncoding = "UTF-8";
			caCertFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
			this.spareOption = false;
		}

		/// <summary>
		/// Passes the context to the socket as well when it is a ConnectionBase, so both objects
		/// share it.
		/// </summary>
		public override void AttachContext(object context) {
			base.AttachContext(context);
			if (socket != null && socket is ConnectionBase) {
				((ConnectionBase) socket).AttachContext(context);
			}
		}

		/// <summary>
		/// One object may serve as both listener and sink; a target that is neither leaves the
		/// current ones in place.
		/// </summary>
		public virtual void SetEventTarget(object target) {
			if (target is IConnectionListener) {
				listener = (IConnectionListener) target;
			}
			if (target is IConnectionSink) {
				sink = (IConnectionSink) target;
			}
		}

		public virtual void ClearEventTarget() {
			listener = null;
			sink = null;
		}

		/// <summary>
		/// On the first disposal, disconnects while ignoring any error and drops the router; the
		/// socket and the last resumable session are disposed on every call before the base class
		/// releases its own references.
		/// </summary>
		public override void ReleaseReferences(bool disposing) {
			if (disposing && !(((ConnectionBase) this).IsDisposed)) {
				try {
					ConnectCore(false, false);
				} catch (System.Exception) {
				}
				eventRouter = null;
			}

			if (socket != null && socket is System.IDisposable) {
				((System.IDisposable) socket).Dispose();
			}

			if (previousSession is System.IDisposable) {
				((System.IDisposable) previousSession).Dispose();
			}

			base.ReleaseReferences(disposing);
		}

		public void SetKeepReading(bool value) {
			keepReading = value;
		}

		public void SetNegotiatedAlpn(string value) {
			negotiatedAlpn = value;
		}

		public string GetNegotiatedAlpn() {
			return negotiatedAlpn;
		}

		public bool GetLogSslPackets() {
			return logSslPackets;
		}

		public void SetLogSslPackets(bool value) {
			logSslPackets = value;
		}

		/// <summary>
		/// Precondition: GetNtlmToken must have run, since ntlm starts null; SendNtlmConnect calls
		/// this right after building the first token.
		/// </summary>
		public string GetNtlmLog() {
			return ntlm.GetLog();
		}

		/// <summary>
		/// Gets or sets one setting by name: each branch checks the name, returns the current value
		/// as text for a get, or parses and stores the value for a set. The first matching name
		/// wins, names nobody here knows go to base.ApplyOption, and setters end at the empty
		/// result. Booleans come back through string.Concat, so true reads as "True".
		/// </summary>
		protected internal override string ApplyOption(ConfigRequest setting) {
			TcpConnection tcp;
			System.Collections.Hashtable sslInfo;
			string result;
			if (setting.NameEquals("Domain")) {
				if (setting.IsGetRequest()) {
					result = domain;
					goto L_1;
				}

				// Only stored here; GetNtlmToken passes it to the authenticator with each token.
				domain = setting.GetValueText();
			} else {

				if (setting.NameEquals("ShareLocalPort")) {
					if (setting.IsGetRequest()) {
						result = string.Concat(socket.GetShareLocalPort());
						goto L_1;
					}

					socket.SetShareLocalPort(setting.ParseBool());
				} else {

					if (setting.NameEquals("LocalHost")) {
						if (setting.IsGetRequest()) {
							result = GetLocalHost();
							goto L_1;
						}

						SetLocalHost(setting.GetValueText());
					} else {

						if (setting.NameEquals("LocalPort")) {
							if (setting.IsGetRequest()) {
								result = string.Concat(GetLocalPort());
								goto L_1;
							}

							SetLocalPort(setting.ParseInt());
						} else {

							if (setting.NameEquals("FirewallData")) {
								if (setting.IsGetRequest()) {
									result = PacketUtil.BytesToString(GetConnectPayload());
									goto L_1;
								}

								SetConnectPayloadBytes(PacketUtil.ToBytes(setting.GetValueText()));
							} else {

								if (setting.NameEquals("FirewallListener")) {
									if (setting.IsGetRequest()) {
										result = string.Concat(GetUseSocksBind());
										goto L_1;
									}

									SetUseSocksBind(setting.ParseBool());
								} else {

									if (setting.NameEquals("SingleLineMode")) {
										if (setting.IsGetRequest()) {
											result = string.Concat(GetSingleLineMode());
											goto L_1;
										}

										SetSingleLineMode(setting.ParseBool());
									} else {

										if (setting.NameEquals("TcpNoDelay")) {
											if (setting.IsGetRequest()) {
												result = string.Concat(GetTcpNoDelay());
												goto L_1;
											}

											SetTcpNoDelay(setting.ParseBool());
										} else {

											if (setting.NameEquals("InBufferSize")) {
												if (setting.IsGetRequest()) {
													result = string.Concat(GetInBufferSize());
													goto L_1;
												}

												SetInBufferSize(setting.ParseInt());
											} else {

												if (setting.NameEquals("OutBufferSize")) {
													if (setting.IsGetRequest()) {
														result = string.Concat(GetOutBufferSize());
														goto L_1;
													}

													SetOutBufferSize(setting.ParseInt());
												} else {

													if (setting.NameEquals("MaxLineLength")) {
														if (setting.IsGetRequest()) {
															result = string.Concat(GetMaxLineLength());
															goto L_1;
														}

														SetMaxLineLength(setting.ParseInt());
													} else {

														if (setting.NameEquals("UseHTTPPolicyFileMethod")) {
															if (setting.IsGetRequest()) {
																result = string.Concat(GetUseHttpPolicyFile());
																goto L_1;
															}

															SetUseHttpPolicyFile(setting.ParseBool());
														} else {

															// Both names read and write the same flag.
															if (setting.NameEquals("hf13FireConnectionStatusFromMainThread") || setting.NameEquals("SynchronizeConnectionStatusEvent")) {
																if (setting.IsGetRequest()) {
																	result = string.Concat(syncStatusEvents);
																	goto L_1;
																}

																syncStatusEvents = setting.ParseBool();
															} else {

																if (setting.NameEquals("HF12FireFromMasterThread")) {
																	if (setting.IsGetRequest()) {
																		result = string.Concat(GetFireFromMainThread());
																		goto L_1;
																	}

																	SetFireFromMainThread(setting.ParseBool());
																} else {

																	if (setting.NameEquals("UseIPv6")) {
																		if (setting.IsGetRequest()) {
																			result = string.Concat(GetUseIPv6());
																			goto L_1;
																		}

																		// A value of "2" or "3" goes to SetIPVersion.
																		// Any other value is read as a boolean for
																		// SetUseIPv6. A query always returns GetUseIPv6.
																		if (setting.GetValueText().Trim().Equals(string.Concat(2)) || setting.GetValueText().Trim().Equals(string.Concat(3))) {
																			SetIPVersion(setting.ParseInt());
																		} else {

																			SetUseIPv6(setting.ParseBool());
																		}
																	} else {

																		if (setting.NameEquals("MaxTransferRate")) {
																			if (setting.IsGetRequest()) {
																				result = string.Concat(GetMaxTransferRate());
																				goto L_1;
																			}

																			SetMaxTransferRate(setting.GetLong());
																		} else {

																			if (setting.NameEquals("RaiseProxyReadErrors")) {
																				if (setting.IsGetRequest()) {
																					result = string.Concat(raiseProxyReadErrors);
																					goto L_1;
																				}

																				raiseProxyReadErrors = setting.ParseBool();
																			} else {

																				if (setting.NameEquals("RecvBufferSize")) {
																					// Works on the TcpConnection's own receive buffer,
																					// separate from InBufferSize, which goes to
																					// socket.SetReceiveBufferSize.
																					tcp = (TcpConnection) socket;
																					if (setting.IsGetRequest()) {
																						result = string.Concat(tcp.GetReceiveBufferLength());
																						goto L_1;
																					}

																					tcp.ResizeReceiveBuffer(setting.ParseInt());
																				} else {

																					if (setting.NameEquals("IgnoreResetErrors")) {
																						if (setting.IsGetRequest()) {
																							result = string.Concat(socket.GetIgnoreResetErrors());
																							goto L_1;
																						}

																						socket.SetIgnoreResetErrors(setting.ParseBool());
																					} else {

																						if (setting.NameEquals("MustUseThreadPool")) {
																							if (setting.IsGetRequest()) {
																								result = string.Concat(socket.GetMustUseThreadPool());
																								goto L_1;
																							}

																							socket.SetMustUseThreadPool(setting.ParseBool());
																						} else {

																							if (setting.NameEquals("Blocking")) {
																								if (setting.IsGetRequest()) {
																									result = string.Concat(socket.GetBlocking());
																									goto L_1;
																								}

																								socket.SetBlocking(setting.ParseBool());
																							} else {

																								if (setting.NameEquals("ForceDisconnectOnSSLExpiredContext")) {
																									if (setting.IsGetRequest()) {
																										result = string.Concat(GetForceDisconnectOnSslExpired());
																										goto L_1;
																									}

																									SetForceDisconnectOnSslExpired(setting.ParseBool());
																								} else {

																									if (setting.NameEquals("CertChainFlags")) {
																										if (setting.IsGetRequest()) {
																											result = string.Concat(certChainFlags);
																											goto L_1;
																										}

																										certChainFlags = setting.ParseInt();
																									} else {

																										if (setting.NameEquals("GracefullyShutDownSSL")) {
																											if (setting.IsGetRequest()) {
																												result = string.Concat(socket.GetGracefulSslShutdown());
																												goto L_1;
																											}

																											socket.SetGracefulSslShutdown(setting.ParseBool());
																										} else {

																											if (setting.NameEquals("SSLAlgorithmList")) {
																												if (setting.IsGetRequest()) {
																													result = GetSslAlgorithms();
																													goto L_1;
																												}

																												SetSslAlgorithms(setting.GetValueText());
																											} else {

																												if (setting.NameEquals("SSLSecurityFlags")) {
																													if (setting.IsGetRequest()) {
																														result = string.Concat(GetSecurityFlags());
																														goto L_1;
																													}

																													SetSecurityFlags(setting.ParseInt());
																												} else {

																													// Read-only: a set request with this name skips the
																													// block, matches nothing below and ends in
																													// base.ApplyOption.
																													if (setting.NameEquals("CurrentNTLMUser") && setting.IsGetRequest()) {
																														result = ntlm == null ? "" : ntlm.GetSystemUserName();
																														goto L_1;
																													}

																													if (setting.NameEquals("TLS12SignatureAlgorithms")) {
																														if (setting.IsGetRequest()) {
																															result = tls12SignatureAlgorithms;
																															goto L_1;
																														}

																														// Values set through this option pass TlsConnection
																														// validation first, while direct setters such as
																														// SetTls12SupportedGroups store text as given.
																														tls12SignatureAlgorithms = TlsConnection.ValidateTls12SignatureAlgorithms(setting.GetValueText());
																													} else {

																														if (setting.NameEquals("ALPNExtension")) {
																															if (setting.IsGetRequest()) {
																																result = alpnProtocols;
																																goto L_1;
																															}

																															alpnProtocols = setting.GetValueText();
																														} else {

																															if (setting.NameEquals("SSLExtensions")) {
																																if (setting.IsGetRequest()) {
																																	result = PacketUtil.ToHex(sslExtensions) ?? "";
																																	goto L_1;
																																}

																																// The value is given as hex and stored as raw bytes;
																																// a get converts it back to hex.
																																sslExtensions = PacketUtil.FromHex(setting.GetValueText());
																															} else {

																																if (setting.NameEquals("AllowWeakDHKeys")) {
																																	if (setting.IsGetRequest()) {
																																		result = string.Concat(allowWeakDhKeys);
																																		goto L_1;
																																	}

																																	allowWeakDhKeys = setting.ParseBool();
																																} else {

																																	if (setting.NameEquals("SSLIncludeCertChain")) {
																																		if (setting.IsGetRequest()) {
																																			result = string.Concat(GetIncludeCertChain());
																																			goto L_1;
																																		}

																																		SetIncludeCertChain(setting.ParseBool());
																																	} else {

																																		// Alias of SSLAlgorithmList: both read and write
																																		// sslAlgorithms.
																																		if (setting.NameEquals("SSLEnabledCipherSuites")) {
																																			if (setting.IsGetRequest()) {
																																				result = GetSslAlgorithms();
																																				goto L_1;
																																			}

																																			SetSslAlgorithms(setting.GetValueText());
																																		} else {

																																			if (setting.NameEquals("ReuseSSLSession")) {
																																				if (setting.IsGetRequest()) {
																																					result = string.Concat(GetReuseSslSession());
																																					goto L_1;
																																				}

																																				SetReuseSslSession(setting.ParseBool());
																																			} else {

																																				if (setting.NameEquals("SSLProvider")) {
																																					if (setting.IsGetRequest()) {
																																						// Reports "Internal" when the internal API is in
																																						// use; otherwise the provider name, with "*" mapped
																																						// by GetSslProviderName.
																																						result = GetSslProviderLabel() ?? "";
																																						goto L_1;
																																					}

																																					// "Internal" and any platform provider name change
																																					// the static UsePlatformSecurity, which affects
																																					// every instance.
																																					SetSslProviderByName(setting.GetValueText());
																																				} else {

																																					if (setting.NameEquals("SSLCipherStrength")) {
																																						if (setting.IsGetRequest()) {
																																							result = string.Concat(GetCipherStrength());
																																							goto L_1;
																																						}

																																						SetCipherStrength(setting.ParseInt());
																																					} else {

																																						if (setting.NameEquals("SSLEnabledProtocols")) {
																																							if (setting.IsGetRequest()) {
																																								result = string.Concat(GetSslEnabledProtocols());
																																								goto L_1;
																																							}

																																							SetSslEnabledProtocols(setting.ParseInt());
																																						} else {

																																							if (setting.NameEquals("SSLClientMode")) {
																																								if (setting.IsGetRequest()) {
																																									result = string.Concat(GetSslClientMode());
																																									goto L_1;
																																								}

																																								SetSslClientMode(setting.ParseBool());
																																							} else {

																																								if (setting.NameEquals("SSLKeyLogFile")) {
																																									if (setting.IsGetRequest()) {
																																										result = sslKeyLogFile;
																																										goto L_1;
																																									}

																																									sslKeyLogFile = setting.GetValueText();
																																								} else {

																																									if (setting.NameEquals("UseDefaultCredentials")) {
																																										if (setting.IsGetRequest()) {
																																											result = string.Concat(GetUseDefaultCredentials());
																																											goto L_1;
																																										}

																																										SetUseDefaultCredentials(setting.ParseBool());
																																									} else {

																																										if (setting.NameEquals("AcceptAnyServerCert")) {
																																											if (setting.IsGetRequest()) {
																																												result = string.Concat(GetAcceptAnyServerCert());
																																												goto L_1;
																																											}

																																											SetAcceptAnyServerCert(setting.ParseBool());
																																										} else {

																																											if (setting.NameEquals("SSLEnableRenegotiation")) {
																																												if (setting.IsGetRequest()) {
																																													result = string.Concat(GetEnableRenegotiation());
																																													goto L_1;
																																												}

																																												SetEnableRenegotiation(setting.ParseBool());
																																											} else {

																																												if (setting.NameEquals("ExtendedProtection")) {
																																													if (setting.IsGetRequest()) {
																																														result = string.Concat(extendedProtection);
																																														goto L_1;
																																													}

																																													extendedProtection = setting.ParseBool();
																																												} else {

																																													if (setting.NameEquals("FirewallAutoDetect")) {
																																														// The Firewall options rebuild the settings object
																																														// if SetFirewallSettings(null) cleared it, so these
																																														// branches never read through null.
																																														if (firewall == null) {
																																															firewall = new FirewallSettings();
																																														}

																																														if (setting.IsGetRequest()) {
																																															result = string.Concat(firewall.GetAutoDetect());
																																															goto L_1;
																																														}

																																														firewall.SetAutoDetect(setting.ParseBool());
																																													} else {

																																														if (setting.NameEquals("FirewallType")) {
																																															if (firewall == null) {
																																																firewall = new FirewallSettings();
																																															}

																																															if (setting.IsGetRequest()) {
																																																result = string.Concat(firewall.GetFirewallType());
																																																goto L_1;
																																															}

																																															firewall.SetFirewallType(setting.ParseInt());
																																														} else {

																																															if (setting.NameEquals("FirewallHost")) {
																																																if (firewall == null) {
																																																	firewall = new FirewallSettings();
																																																}

																																																if (setting.IsGetRequest()) {
																																																	result = firewall.GetHost();
																																																	goto L_1;
																																																}

																																																firewall.SetHost(setting.GetValueText());
																																															} else {

																																																if (setting.NameEquals("FirewallPort")) {
																																																	if (firewall == null) {
																																																		firewall = new FirewallSettings();
																																																	}

																																																	if (setting.IsGetRequest()) {
																																																		result = string.Concat(firewall.GetPort());
																																																		goto L_1;
																																																	}

																																																	firewall.SetPort(setting.ParseInt());
																																																} else {

																																																	if (setting.NameEquals("FirewallUser")) {
																																																		if (firewall == null) {
																																																			firewall = new FirewallSettings();
																																																		}

																																																		if (setting.IsGetRequest()) {
																																																			result = firewall.GetUser();
																																																			goto L_1;
																																																		}

																																																		firewall.SetUser(setting.GetValueText());
																																																	} else {

																																																		if (setting.NameEquals("FirewallPassword")) {
																																																			if (firewall == null) {
																																																				firewall = new FirewallSettings();
																																																			}

																																																			if (setting.IsGetRequest()) {
																																																				result = firewall.GetPassword();
																																																				goto L_1;
																																																			}

																																																			firewall.SetPassword(setting.GetValueText());
																																																		} else {

																																																			if (setting.NameEquals("FirewallAuthorization")) {
																																																				if (firewall == null) {
																																																					firewall = new FirewallSettings();
																																																				}

																																																				if (setting.IsGetRequest()) {
																																																					result = firewall.GetAuthorization();
																																																					goto L_1;
																																																				}

																																																				firewall.SetAuthorization(setting.GetValueText());
																																																			} else {

																																																				if (setting.NameEquals("CloseStreamAfterTransfer")) {
																																																					if (setting.IsGetRequest()) {
																																																						result = string.Concat(closeStreamAfterTransfer);
																																																						goto L_1;
																																																					}

																																																					closeStreamAfterTransfer = setting.ParseBool();
																																																				} else {

																																																					if (setting.NameEquals("UseSystemSSPI")) {
																																																						if (setting.IsGetRequest()) {
																																																							result = string.Concat(useSystemSspi);
																																																							goto L_1;
																																																						}

																																																						useSystemSspi = setting.ParseBool();
																																																					} else {

																																																						if (setting.NameEquals("KerberosSPN")) {
																																																							if (setting.IsGetRequest()) {
																																																								result = kerberosSpn;
																																																								goto L_1;
																																																							}

																																																							kerberosSpn = setting.GetValueText();
																																																						} else {

																																																							if (setting.NameEquals("TCPKeepAlive")) {
																																																								if (setting.IsGetRequest()) {
																																																									result = string.Concat(IsTcpKeepAlive());
																																																									goto L_1;
																																																								}

																																																								SetTcpKeepAlive(setting.ParseBool());
																																																							} else {

																																																								if (setting.NameEquals("KeepAliveTime")) {
																																																									if (setting.IsGetRequest()) {
																																																										result = string.Concat(GetKeepAliveTime());
																																																										goto L_1;
																																																									}

																																																									SetKeepAliveTime(setting.ParseInt());
																																																								} else {

																																																									if (setting.NameEquals("KeepAliveInterval")) {
																																																										if (setting.IsGetRequest()) {
																																																											result = string.Concat(GetKeepAliveInterval());
																																																											goto L_1;
																																																										}

																																																										SetKeepAliveInterval(setting.ParseInt());
																																																									} else {

																																																										if (setting.NameEquals("LingerTime")) {
																																																											if (setting.IsGetRequest()) {
																																																												result = string.Concat(GetLingerTime());
																																																												goto L_1;
																																																											}

																																																											SetLingerTime(setting.ParseInt());
																																																										} else {

																																																											if (setting.NameEquals("Linger")) {
																																																												if (setting.IsGetRequest()) {
																																																													result = string.Concat(GetLinger());
																																																													goto L_1;
																																																												}

																																																												SetLinger(setting.ParseBool());
																																																											} else {

																																																												if (setting.NameEquals("NoLMResponseNTLMv1")) {
																																																													if (setting.IsGetRequest()) {
																																																														result = string.Concat(noLmResponse);
																																																														goto L_1;
																																																													}

																																																													noLmResponse = setting.ParseBool();
																																																												} else {

																																																													if (setting.NameEquals("UseNTLMV2")) {
																																																														if (setting.IsGetRequest()) {
																																																															result = string.Concat(GetNtlmV2());
																																																															goto L_1;
																																																														}

																																																														SetNtlmV2(setting.ParseBool());
																																																													} else {

																																																														if (setting.NameEquals("KerberosKDC")) {
																																																															if (setting.IsGetRequest()) {
																																																																result = kerberosKdc;
																																																																goto L_1;
																																																															}

																																																															kerberosKdc = setting.GetValueText();
																																																														} else {

																																																															// Read-only log of the authenticator for either
																																																															// name. With no authenticator yet the branch falls
																																																															// out of the chain to the empty result; a set
																																																															// request takes the else branch and ends in
																																																															// base.ApplyOption.
																																																															if (!(!setting.NameEquals("KerberosLog") && !setting.NameEquals("NegotiateLog") || !setting.IsGetRequest())) {
																																																																if (ntlm != null) {
																																																																	result = ntlm.GetLog();
																																																																	goto L_1;
																																																																}
																																																															} else {

																																																																if (setting.NameEquals("HTTPErrorEncoding")) {
																																																																	if (setting.IsGetRequest()) {
																																																																		result = httpErrorEncoding;
																																																																		goto L_1;
																																																																	}

																																																																	httpErrorEncoding = setting.GetValueText();
																																																																} else {

																																																																	if (setting.NameEquals("ConnectionTimeout")) {
																																																																		if (setting.IsGetRequest()) {
																																																																			result = string.Concat(connectionTimeout);
																																																																			goto L_1;
																																																																		}

																																																																		connectionTimeout = setting.ParseInt();
																																																																	} else {

																																																																		if (setting.NameEquals("CACertFilePaths")) {
																																																																			if (setting.IsGetRequest()) {
																																																																				result = caCertFilePaths ?? "";
																																																																				goto L_1;
																																																																			}

																																																																			caCertFilePaths = setting.GetValueText();
																																																																		} else {

																																																																			if (setting.NameEquals("TLS13SignatureAlgorithms")) {
																																																																				if (setting.IsGetRequest()) {
																																																																					result = tls13SignatureAlgorithms;
																																																																					goto L_1;
																																																																				}

																																																																				tls13SignatureAlgorithms = TlsConnection.ValidateTls13SignatureAlgorithms(setting.GetValueText());
																																																																			} else {

																																																																				if (setting.NameEquals("TLS13KeyShareGroups")) {
																																																																					if (setting.IsGetRequest()) {
																																																																						result = tls13KeyShareGroups;
																																																																						goto L_1;
																																																																					}

																																																																					// Both TLS 1.3 group lists are validated with true
																																																																					// as the second argument, TLS12SupportedGroups with
																																																																					// false.
																																																																					tls13KeyShareGroups = TlsConnection.ValidateNamedGroups(setting.GetValueText(), true);
																																																																				} else {

																																																																					if (setting.NameEquals("TLS13SupportedGroups")) {
																																																																						if (setting.IsGetRequest()) {
																																																																							result = tls13SupportedGroups;
																																																																							goto L_1;
																																																																						}

																																																																						tls13SupportedGroups = TlsConnection.ValidateNamedGroups(setting.GetValueText(), true);
																																																																					} else {

																																																																						if (setting.NameEquals("TLS12SupportedGroups")) {
																																																																							if (setting.IsGetRequest()) {
																																																																								result = tls12SupportedGroups;
																																																																								goto L_1;
																																																																							}

																																																																							tls12SupportedGroups = TlsConnection.ValidateNamedGroups(setting.GetValueText(), false);
																																																																						} else {

																																																																							if (setting.NameEquals("LogSSLPackets")) {
																																																																								if (setting.IsGetRequest()) {
																																																																									result = string.Concat(logSslPackets);
																																																																									goto L_1;
																																																																								}

																																																																								logSslPackets = setting.ParseBool();
																																																																							} else {

																																																																								if (setting.NameEquals("SSLDebugEnabled")) {
																																																																									if (setting.IsGetRequest()) {
																																																																										result = string.Concat(sslDebugEnabled);
																																																																										goto L_1;
																																																																									}

																																																																									sslDebugEnabled = setting.ParseBool();
																																																																								} else {

																																																																									if (setting.NameEquals("ProxyExceptionsList")) {
																																																																										if (setting.IsGetRequest()) {
																																																																											result = GetProxyExceptions();
																																																																											goto L_1;
																																																																										}

																																																																										SetProxyExceptions(setting.GetValueText());
																																																																									} else {

																																																																										if (setting.NameEquals("MaskSensitive")) {
																																																																											if (setting.IsGetRequest()) {
																																																																												result = string.Concat(GetMaskSensitive());
																																																																												goto L_1;
																																																																											}

																																																																											SetMaskSensitive(setting.ParseBool());
																																																																										} else {

																																																																											if (setting.NameEquals("AllowPlatformAES")) {
																																																																												if (setting.IsGetRequest()) {
																																																																													result = string.Concat(allowPlatformAes);
																																																																													goto L_1;
																																																																												}

																																																																												allowPlatformAes = setting.ParseBool();
																																																																											} else {

																																																																												if (setting.NameEquals("ReduceMemoryAllocation")) {
																																																																													if (setting.IsGetRequest()) {
																																																																														result = string.Concat(reduceMemoryAllocation);
																																																																														goto L_1;
																																																																													}

																																																																													reduceMemoryAllocation = setting.ParseBool();
																																																																												} else {

																																																																													// Two names for the same value.
																																																																													if (setting.NameEquals("CACerts") || setting.NameEquals("SSLCACerts")) {
																																																																														if (setting.IsGetRequest()) {
																																																																															result = caCerts;
																																																																															goto L_1;
																																																																														}

																																																																														caCerts = setting.GetValueText();
																																																																													} else {

																																																																														if (setting.NameEquals("SSLServerCACerts")) {
																																																																															if (setting.IsGetRequest()) {
																																																																																result = serverCaCerts;
																																																																																goto L_1;
																																																																															}

																																																																															serverCaCerts = setting.GetValueText();
																																																																														} else {

																																																																															if (setting.NameEquals("SSLExcludedCACerts")) {
																																																																																if (setting.IsGetRequest()) {
																																																																																	result = certFilter.ExcludedCaCerts;
																																																																																	goto L_1;
																																																																																}

																																																																																certFilter.ExcludedCaCerts = setting.GetValueText();
																																																																															} else {

																																																																																// CheckCRL and CheckOCSP each accept a short and an
																																																																																// SSL-prefixed name and store integers on
																																																																																// certFilter.
																																																																																if (setting.NameEquals("CheckCRL") || setting.NameEquals("SSLCheckCRL")) {
																																																																																	if (setting.IsGetRequest()) {
																																																																																		result = string.Concat(certFilter.CheckCrl);
																																																																																		goto L_1;
																																																																																	}

																																																																																	certFilter.CheckCrl = setting.ParseInt();
																																																																																} else {

																																																																																	if (setting.NameEquals("CheckOCSP") || setting.NameEquals("SSLCheckOCSP")) {
																																																																																		if (setting.IsGetRequest()) {
																																																																																			result = string.Concat(certFilter.CheckOcsp);
																																																																																			goto L_1;
																																																																																		}

																																																																																		certFilter.CheckOcsp = setting.ParseInt();
																																																																																	} else {

																																																																																		// Read-only; a set falls through to
																																																																																		// base.ApplyOption. Returns the socket's remote
																																																																																		// host, or "" when that read fails.
																																																																																		if (setting.NameEquals("RemoteHostIP") && setting.IsGetRequest()) {
																																																																																			result = GetRemoteAddress();
																																																																																			goto L_1;
																																																																																		}

																																																																																		// Reads of negotiated TLS details come from the
																																																																																		// socket's info table, keyed by the option name
																																																																																		// itself. No socket or no table yields "", and so
																																																																																		// does a key the table lacks.
																																																																																		if (!(!setting.IsGetRequest() || !setting.NameEquals("SSLNegotiatedVersion") && !setting.NameEquals("SSLNegotiatedCipher") && !setting.NameEquals("SSLNegotiatedCipherEncAlg") && !setting.NameEquals("SSLNegotiatedCipherSuite") && !setting.NameEquals("SSLNegotiatedKeySize") && !setting.NameEquals("SSLNegotiatedKeyExchange") && !setting.NameEquals("SSLNegotiatedKeyExchangeSize"))) {
																																																																																			sslInfo = null;
																																																																																			if (socket != null) {
																																																																																				sslInfo = ((TcpConnection) socket).GetSslInfo();
																																																																																			}

																																																																																			if (sslInfo == null) {
																																																																																				result = "";
																																																																																				goto L_1;
																																																																																			}

																																																																																			// SSLNegotiatedCipherEncAlg reuses the
																																																																																			// SSLNegotiatedCipher entry when present.
																																																																																			if (setting.NameEquals("SSLNegotiatedCipherEncAlg") && sslInfo.ContainsKey("SSLNegotiatedCipher")) {
																																																																																				result = (string) DictionaryUtil.GetValue(sslInfo, "SSLNegotiatedCipher");
																																																																																				goto L_1;
																																																																																			}

																																																																																			if (!sslInfo.ContainsKey(setting.GetName())) {
																																																																																				result = "";
																																																																																				goto L_1;
																																																																																			}

																																																																																			result = (string) DictionaryUtil.GetValue(sslInfo, setting.GetName());
																																																																																			goto L_1;
																																																																																		}

																																																																																		if (setting.NameEquals("IgnoreUnsupportedTLSVersions")) {
																																																																																			if (setting.IsGetRequest()) {
																																																																																				result = string.Concat(ignoreUnsupportedTlsVersions);
																																																																																				goto L_1;
																																																																																			}

																																																																																			ignoreUnsupportedTlsVersions = setting.ParseBool();
																																																																																		} else {

																																																																																			if (setting.NameEquals("SSLUseExtendedMasterSecret")) {
																																																																																				if (setting.IsGetRequest()) {
																																																																																					result = string.Concat(certFilter.UseExtendedMasterSecret);
																																																																																					goto L_1;
																																																																																				}

																																																																																				certFilter.UseExtendedMasterSecret = setting.ParseBool();
																																																																																			} else {

																																																																																				if (setting.NameEquals("SSLRequireReuseSSLSession")) {
																																																																																					if (setting.IsGetRequest()) {
																																																																																						result = string.Concat(certFilter.RequireSessionReuse);
																																																																																						goto L_1;
																																																																																					}

																																																																																					certFilter.RequireSessionReuse = setting.ParseBool();
																																																																																				} else {

																																																																																					// Unknown names go to the base class, which supplies
																																																																																					// the result.
																																																																																					result = base.ApplyOption(setting);
																																																																																					goto L_1;
																																																																																				}
																																																																																			}
																																																																																		}
																																																																																	}
																																																																																}
																																																																															}
																																																																														}
																																																																													}
																																																																												}
																																																																											}
																																																																										}
																																																																									}
																																																																								}
																																																																							}
																																																																						}
																																																																					}
																																																																				}
																																																																			}
																																																																		}
																																																																	}
																																																																}
																																																															}
																																																														}
																																																													}
																																																												}
																																																											}
																																																										}
																																																									}
																																																								}
																																																							}
																																																						}
																																																					}
																																																				}
																																																			}
																																																		}
																																																	}
																																																}
																																															}
																																														}
																																													}
																																												}
																																											}
																																										}
																																									}
																																								}
																																							}
																																						}
																																					}
																																				}
																																			}
																																		}
																																	}
																																}
																															}
																														}
																													}
																												}
																											}
																										}
																									}
																								}
																							}
																						}
																					}
																				}
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			// Every setter branch ends here, so a set returns "", as does a KerberosLog or
			// NegotiateLog read before any authenticator exists.
			result = "";
		L_1: ;
			return result;
		}

		internal void SetBlocking(bool value) {
			socket.SetBlocking(value);
		}

		internal bool IsBlocking() {
			return socket.GetBlocking();
		}

		internal bool GetForceDisconnectOnSslExpired() {
			return socket.GetForceDisconnect();
		}

		internal void SetForceDisconnectOnSslExpired(bool value) {
			socket.SetForceDisconnect(value);
		}

		public virtual void SetConnectionTimeout(int value) {
			connectionTimeout = value;
		}

		public virtual int GetConnectionTimeout() {
			return connectionTimeout;
		}

		public string GetTls12SupportedGroups() {
			return tls12SupportedGroups;
		}

		public void SetTls12SupportedGroups(string value) {
			tls12SupportedGroups = value;
		}

		public string GetTls13SigAlgorithms() {
			return tls13SignatureAlgorithms;
		}

		public void SetTls13SigAlgorithms(string value) {
			tls13SignatureAlgorithms = value;
		}

		public string GetTls13KeyShareGroups() {
			return tls13KeyShareGroups;
		}

		public void SetTls13KeyShareGroups(string value) {
			tls13KeyShareGroups = value;
		}

		public string GetTls13SupportedGroups() {
			return tls13SupportedGroups;
		}

		public void SetTls13SupportedGroups(string value) {
			tls13SupportedGroups = value;
		}

		public string GetServerCaCerts() {
			return serverCaCerts;
		}

		public void SetServerCaCerts(string value) {
			serverCaCerts = value;
		}

		public bool GetAllowWeakDhKeys() {
			return allowWeakDhKeys;
		}

		public void SetAllowWeakDhKeys(bool value) {
			allowWeakDhKeys = value;
		}

		public void SetNtlmV2(bool value) {
			useNtlmV2 = value;
		}

		public bool GetNtlmV2() {
			return useNtlmV2;
		}

		public void SetUseIPv6(bool value) {
			socket.SetUseIPv6(value);
		}

		public bool GetUseIPv6() {
			return socket.GetUseIPv6();
		}

		public int GetIPVersion() {
			return socket.GetIPVersion();
		}

		public void SetIPVersion(int value) {
			socket.SetIPVersion(value);
		}

		public string GetHttpErrorEncoding() {
			return httpErrorEncoding;
		}

		public void SetMaskSensitive(bool value) {
			maskSensitive = value;
		}

		public virtual bool GetMaskSensitive() {
			return maskSensitive;
		}

		public string GetSslKeyLogFile() {
			return sslKeyLogFile;
		}

		public void SetSslKeyLogFile(string value) {
			sslKeyLogFile = value;
		}

		public SslCertFilter GetSslCertFilter() {
			return certFilter;
		}

		public void SetSslCertFilter(SslCertFilter value) {
			certFilter = value;
		}

		/// <summary>
		/// Without an event thread, queued events are dispatched right here on the disconnecting
		/// thread.
		/// </summary>
		internal override void OnDisconnected() {
			base.OnDisconnected();
			if (EventThread == null) {
				eventRouter.Dispatch();
			}
		}

		/// <summary>
		/// Waits through the base class, then enforces the idle timeout, and on the event thread
		/// pumps socket events and queued callbacks. Because that part sits in finally, it runs
		/// even when the base wait throws.
		/// </summary>
		internal override void WaitForTimeout(int milliseconds) {
			long remaining;
			bool lockTaken;
			object syncRoot = default(object);
			try {
				base.WaitForTimeout(milliseconds);
				if (IdleTimeout > 0 && LastActivity > 0 && IsConnected()) {
					// Milliseconds left before the idle limit: LastActivity plus IdleTimeout
					// scaled by MillisecondsPerSecond, minus now. At zero or below the connection
					// is closed through ConnectCore(false, false).
					remaining = LastActivity + IdleTimeout * MillisecondsPerSecond - SystemClock.CurrentTimeMillis();
					if (remaining <= 0) {
						ConnectCore(false, false);
					}
				}

			} finally {
				// Only the event thread polls the socket and runs queued callbacks; an exception
				// saved by a callback is rethrown here.
				if (DictionaryUtil.CurrentThread() == EventThread) {
					lockTaken = false;
					try {
						System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
						socket.PollEvents();
					} finally {
						if (lockTaken) {
							System.Threading.Monitor.Exit(syncRoot);
						}
					}

					eventRouter.Dispatch();
					((ConnectionBase) this).ThrowPendingException();
				}

			}

		}

		/// <summary>
		/// Pumps events in 20 ms waits while the connection, or an active firewall handshake, is
		/// up. The countdown starts at Timeout times MillisecondsPerSecond and drops by 20 per pass.
		/// </summary>
		protected internal void WaitWhileConnected() {
			object syncRoot = default(object);
			// A Timeout of 0 gives a countdown of 0, so the loop body never runs.
			int remaining = GetTimeout() * MillisecondsPerSecond;
			goto L_1;
		L_0: ;
			bool pollLockTaken;
			bool lockTaken = false;
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				DictionaryUtil.Wait(((ConnectionBase) this).SyncRoot, 20);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}

			remaining -= 20;
			// Only the event thread polls the socket and dispatches, as in WaitForTimeout; other
			// threads just wait in 20 ms steps.
			if (DictionaryUtil.CurrentThread() == EventThread) {
				pollLockTaken = false;
				try {
					System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref pollLockTaken);
					socket.PollEvents();
				} finally {
					if (pollLockTaken) {
						System.Threading.Monitor.Exit(syncRoot);
					}
				}

				eventRouter.Dispatch();
			}

		L_1: ;
			// The loop ends when the countdown runs out, or when neither the connection nor the
			// firewall handshake is active.
			if (remaining > 0 && (IsConnected() || firewall != null && firewall.IsActive())) {
				goto L_0;
			}

		}

		public bool GetCloseStreamAfterTransfer() {
			return closeStreamAfterTransfer;
		}

		public void SetCloseStreamAfterTransfer(bool value) {
			closeStreamAfterTransfer = value;
		}

		public bool GetSingleLineMode() {
			return singleLineMode;
		}

		public void SetSingleLineMode(bool value) {
			bool connected;
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				singleLineMode = value;
				// With keepReading set, turning single-line mode on also stops reading, so lines
				// are not delivered until reading is turned back on.
				if (value && keepReading) {
					SetReadEnabled(false);
				}

				// Applied to the socket only while connected; otherwise RestoreLineSettings
				// applies it when the connection completes.
				connected = connectionState == 2;
				if (connected) {
					socket.SetSingleLineMode(value);
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}

		}

		public void SetUseSocksBind(bool value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				// Allowed only when disconnected or disconnecting, since SendSocks5Request reads
				// the flag during the handshake.
				if (connectionState == 0 || connectionState == 3) {
					useSocksBind = value;
				} else {
					throw new ErrorCodeException(211, "Action impossible in control's present state.");
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}

		}

		public bool GetUseSocksBind() {
			return useSocksBind;
		}

		public void SetProxyExceptions(string value) {
			proxyExceptions = value;
		}

		public string GetProxyExceptions() {
			return proxyExceptions;
		}

		public virtual string GetKerberosSpn() {
			return kerberosSpn;
		}

		public bool GetIncludeCertChain() {
			// Two flags exist, one per security API, and UsesInternalSecurityApi picks one at call
			// time, so switching API exposes the other flag. Defaults are false for the platform
			// API and true for the internal one.
			return UsesInternalSecurityApi() ? includeCertChainInternal : includeCertChain;
		}

		public void SetIncludeCertChain(bool value) {
			if (UsesInternalSecurityApi()) {
				includeCertChainInternal = value;
			} else {
				includeCertChain = value;
			}

		}

		/// <summary>
		/// Copies both per-API flags, whichever API either object uses.
		/// </summary>
		public void CopyIncludeCertChainFrom(ProxiedSocket other) {
			includeCertChain = other.includeCertChain;
			includeCertChainInternal = other.includeCertChainInternal;
		}

		public bool GetReuseSslSession() {
			return reuseSslSession;
		}

		public void SetReuseSslSession(bool value) {
			reuseSslSession = value;
		}

		/// <summary>
		/// Refused in states 1 and 2. OnSslStartModeChanged runs only when the value actually changes.
		/// </summary>
		public virtual void SetSslStartMode(int value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState == 1 || connectionState == 2) {
					throw new ErrorCodeException(212, "Action impossible while connected.");
				}

				if (value != sslStartMode) {
					sslStartMode = value;
					this.OnSslStartModeChanged();
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public virtual int GetSslStartMode() {
			return sslStartMode;
		}

		public bool IsSslEnabled() {
			return sslStartMode != 3;
		}

		/// <summary>
		/// sslStartMode 0 maps to mode 1. Other values are used as they are, and the default 3
		/// means no TLS in CompleteConnection.
		/// </summary>
		internal virtual void ResolveSslStartMode() {
			// Example: sslStartMode 0 gives 1; 2 stays 2; 3 stays 3.
			effectiveSslStartMode = sslStartMode == 0 ? 1 : sslStartMode;
		}

		public bool GetSslClientMode() {
			return sslClientMode;
		}

		public void SetSslClientMode(bool value) {
			sslClientMode = value;
		}

		public bool GetEnableRenegotiation() {
			return this.enableRenegotiation;
		}

		public void SetEnableRenegotiation(bool value) {
			this.enableRenegotiation = value;
		}

		public void SetAllowPlatformAes(bool value) {
			this.allowPlatformAes = value;
		}

		public bool GetAllowPlatformAes() {
			return this.allowPlatformAes;
		}

		public bool GetUseDefaultCredentials() {
			return useDefaultCredentials;
		}

		public void SetUseDefaultCredentials(bool value) {
			useDefaultCredentials = value;
		}

		public virtual void SetTrustedServerCertificate(Certificate value) {
			trustedServerCertificate = value;
		}

		public virtual Certificate GetTrustedServerCertificate() {
			return trustedServerCertificate;
		}

		public virtual Certificate GetServerCertificate() {
			return serverCertificate;
		}

		public int GetSslProvider() {
			return sslProvider;
		}

		public void SetSslProvider(int value) {
			// An unchanged value returns before any check, so it is never rejected.
			if (value == sslProvider) {
				return;
			}

			// Checked before the range: value 1 while UsePlatformSecurity is off fails with the
			// compatibility message rather than the range one.
			if (!ConnectionBase.UsePlatformSecurity && value == 1) {
				throw new ErrorCodeException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
			}

			if (value < 0 || value > 2) {
				throw new ErrorCodeException(202, "Invalid value for SSLProvider");
			}

			sslProvider = value;
		}

		/// <summary>
		/// null clears the certificate. A non-null one must have a private key, must not be
		/// PKCS#11, and must carry certificate data or a non-zero handle, checked in that order
		/// with error codes 223, 702 and 281.
		/// </summary>
		public virtual void SetServerCertificate(Certificate value) {
			if (value != null) {
				if (!value.HasPrivateKey()) {
					throw new ErrorCodeException(223, "SSLCert must have a private key.");
				}

				if (value.IsPkcs11()) {
					throw new ErrorCodeException(702, "PKCS11 certificates are not yet supported for this operation.");
				}

				if (!value.HasCertificateData() && value.GetHandle() == System.IntPtr.Zero) {
					throw new ErrorCodeException(281, "SSLCert must have an X509 certificate.");
				}

			}

			serverCertificate = value;
		}

		public void SetSslProviderName(string value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				sslProviderName = PacketUtil.Normalize(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public string GetSslProviderName() {
			string result;
			// "*" stands for a fixed default provider name, which is what the platform channel
			// receives.
			if (sslProviderName.Equals("*")) {
				result = "Microsoft Unified Security Protocol Provider";
			} else {
				result = sslProviderName;
			}

			return result;
		}

		public void SetSslProviderByName(string value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				// "Internal" sets the static UsePlatformSecurity flag, so it affects every
				// instance; "InternalThisInstance" changes only this one. Any other value turns
				// platform security back on for all instances and stores the normalized name.
				if (PacketUtil.SameIgnoreCase(value, "Internal")) {
					ConnectionBase.UsePlatformSecurity = false;
					return;
				}

				if (PacketUtil.SameIgnoreCase(value, "InternalThisInstance")) {
					base.SetUseInternalSecurityApi(true);
					return;
				}

				ConnectionBase.UsePlatformSecurity = true;
				SetSslProviderName(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public string GetSslProviderLabel() {
			string result;
			if (UsesInternalSecurityApi()) {
				result = "Internal";
			} else {
				result = GetSslProviderName();
			}

			return result;
		}

		public void SetAcceptAnyServerCert(bool value) {
			acceptAnyServerCert = value;
		}

		public bool GetAcceptAnyServerCert() {
			return acceptAnyServerCert;
		}

		public virtual void SetRequireClientCertificate(bool value) {
		}

		public virtual bool GetRequireClientCertificate() {
			return false;
		}

		public virtual Certificate GetCurrentCertificate() {
			return currentCertificate;
		}

		public void SetCipherStrength(int value) {
			cipherStrength = value;
		}

		public int GetCipherStrength() {
			return cipherStrength;
		}

		public string GetSslAlgorithms() {
			return sslAlgorithms;
		}

		public void SetSslAlgorithms(string value) {
			sslAlgorithms = value;
		}

		public void SetSslEnabledProtocols(int value) {
			// Options bit 2 is set only when every bit of 12288 is present in the mask, and
			// cleared otherwise.
			if ((value & 12288) == 12288) {
				Options |= 2;
			} else {
				Options &= ~2;
			}

			enabledProtocols = value;
		}

		public int GetSslEnabledProtocols() {
			return enabledProtocols;
		}

		public void SetSecurityFlags(int value) {
			securityFlags = value;
		}

		public int GetSecurityFlags() {
			return securityFlags;
		}

		/// <summary>
		/// Any exception from the native lookup is reported as false, so callers treat failure as
		/// unavailable.
		/// </summary>
		public static bool IsCfAvailable() {
			try {
				return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
			} catch (System.Exception ) {
				return false;
			}
		}
		/// <summary>
		/// Exceptions are swallowed; callers tell failure from success only by checking proxyHost
		/// and proxyPort afterwards.
		/// </summary>
		public static void GetMacProxy(string url, ref string proxyHost, ref int proxyPort) {
			try {
				nsoftware.Sys.Internal.Public.CFLib.GetMacProxy(url, ref proxyHost, ref proxyPort);
			} catch (System.Exception ) {
			}
		}

		/// <summary>
		/// Looks up the platform identifier for a cipher name; ValidateCipherSuites passes names
		/// upper-cased.
		/// </summary>
		public static bool TryParseCipher(string name, ref uint cipherId) {
			return CryptoApi.TryGetCipherId(name, ref cipherId);
		}

		public void SetSecurityContext(SecurityContext value) {
			securityContext = value;
		}

		/// <summary>
		/// Allowed only in state 0, stricter than the other endpoint setters, which also accept
		/// state 3.
		/// </summary>
		public virtual void BindSocket(System.Net.Sockets.Socket value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState != 0) {
					throw new ErrorCodeException(211, "Action impossible in control's present state.");
				}

				socket.AttachSocket(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		/// <summary>
		/// Connects in blocking mode to the stored host and port.
		/// </summary>
		public virtual void ConnectToRemote() {
			ConnectToHost(GetRemoteHost(), GetRemotePort());
		}

		/// <summary>
		/// Stores the endpoint, which throws unless disconnected or disconnecting, then connects
		/// and blocks until the outcome is known.
		/// </summary>
		public virtual void ConnectToHost(string host, int port) {
			SetRemoteHost(host);
			SetRemotePort(port);
			ConnectInternal(true);
		}

		/// <summary>
		/// Non-blocking connect: returns after starting, and the result arrives later through
		/// NotifyConnectResult.
		/// </summary>
		public virtual void BeginConnect() {
			ConnectInternal(false);
		}

		/// <summary>
		/// Blocks until ProcessIncoming fills readResult with a complete line, or with readLength
		/// bytes when length is above 0. Data is decoded with encoding when given, otherwise with
		/// lineBuffer.GetString. Requires state 2.
		/// </summary>
		internal string ReadUntil(int length, string encoding) {
			string result;
			if (connectionState != 2) {
				throw new ErrorCodeException(1117, "Action impossible while not connected.");
			}

			readLength = length;
			readEncoding = encoding;
			readResult = null;
			lineBuffer.Clear();
			// Collection is capped at HttpResponseReader's default limit.
			lineBuffer.SetLimit(HttpResponseReader.GetDefaultLimit());
			SetReadEnabled(true);
			goto L_1;
		L_0: ;
			// Checked each pass, so a drop during the wait ends the read with LastError, or with
			// code 32000 when there is none.
			if (!IsConnected()) {
				throw ((base.LastError == null) ? new ErrorCodeException(32000, "Connection closed.") : base.LastError);
			}

			DoEvents();
		L_1: ;
			if (readResult == null) {
				goto L_0;
			}

			// readResult keeps the returned text, which is non-null, so later data goes to
			// outputStream again.
			readLength = 0;
			readEncoding = null;
			result = readResult;
			return result;
		}

		/// <summary>
		/// Encodes with GetCharsetName; an empty or null result sends nothing.
		/// </summary>
		public virtual void SendText(string text) {
			SendNonEmpty(PacketUtil.Encode(text, GetCharsetName()));
		}

		public virtual FirewallSettings GetFirewallSettings() {
			return firewall;
		}

		/// <summary>
		/// Stores a clone, so later changes to the caller's object do not reach this connection; if
		/// cloning throws, the object itself is kept. Either way the stored copy is marked not
		/// connected. Allowed only in state 0 or 3.
		/// </summary>
		public virtual void SetFirewallSettings(FirewallSettings value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState == 0 || connectionState == 3) {
					if (value != null) {
						try {
							firewall = (FirewallSettings) (value.Clone());
						} catch (System.Exception ) {
							firewall = value;
						}

						firewall.SetConnected(false);
					} else {
						firewall = null;
					}
				} else {
					throw new ErrorCodeException(211, "Action impossible in control's present state.");
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public byte[] GetConnectPayload() {
			return connectPayload;
		}

		/// <summary>
		/// Copies length bytes starting at offset; null data stores the shared empty array.
		/// </summary>
		public void SetConnectPayload(byte[] data, int offset, int length) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState == 0 || connectionState == 3) {
					if (data == null) {
						connectPayload = ConnectionBase.EmptyBytes;
					} else {
						connectPayload = new byte[length];
						SystemClock.CopyArray(data, offset, connectPayload, 0, length);
					}
				} else {
					throw new ErrorCodeException(211, "Action impossible in control's present state.");
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public void SetConnectPayloadBytes(byte[] data) {
			SetConnectPayload(data, 0, data == null ? 0 : data.Length);
		}

		public virtual void SetLocalHost(string value) {
			string message;
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState == 0 || connectionState == 3) {
					boundLocalHost = value;
					// Also kept in boundLocalHost, which GetLocalHost returns while connected
					// until a SOCKS5 BIND clears it.
					socket.SetLocalHost(PacketUtil.Normalize(value));
				} else {
					message = "Cannot change the LocalHost at this time. A connection is in progress.";
					throw new ErrorCodeException(107, message);
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		/// <summary>
		/// While connected, a SOCKS5 BIND endpoint in boundLocalHost takes priority over the socket's
		/// own value.
		/// </summary>
		public virtual string GetLocalHost() {
			bool lockTaken = false;
			string result;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				result = connectionState == 2 && boundLocalHost.Length > 0 ? boundLocalHost : socket.GetLocalHost();
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}

			return result;
		}

		public virtual void SetLocalPort(int value) {
			string message;
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState == 0 || connectionState == 3) {
					socket.SetLocalPort(value);
				} else {
					message = "Cannot change the LocalPort at this time. A connection is in progress.";
					throw new ErrorCodeException(106, message);
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		/// <summary>
		/// The same priority applies to the port, for boundLocalPort.
		/// </summary>
		public virtual int GetLocalPort() {
			bool lockTaken = false;
			int result;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				result = connectionState == 2 && boundLocalPort != 0 ? boundLocalPort : socket.GetLocalPort();
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}

			return result;
		}

		public virtual void SetRemoteHost(string value) {
			string message;
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState == 0 || connectionState == 3) {
					remoteHost = PacketUtil.Normalize(value);
				} else {
					message = "Cannot change the RemoteHost at this time. A connection is in progress.";
					throw new ErrorCodeException(101, message);
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public virtual string GetRemoteHost() {
			return remoteHost;
		}

		/// <summary>
		/// Reads the socket's remote host, which ConnectCore sets to the proxy host when a proxy is
		/// used, so this can differ from GetRemoteHost. Any failure yields "".
		/// </summary>
		public string GetRemoteAddress() {
			string result;
			try {
				if (socket != null) {
					result = socket.GetRemoteHost();
					goto L_1;
				}

			} catch (System.Exception ) {
			}

			result = "";
		L_1: ;
			return result;
		}

		public void SetRemotePort(int value) {
			string message;
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState == 0 || connectionState == 3) {
					remotePort = value;
				} else {
					message = "Cannot change the RemotePort at this time. A connection is in progress.";
					throw new ErrorCodeException(100, message);
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public virtual int GetRemotePort() {
			return remotePort;
		}

		/// <summary>
		/// Also clears connectPhase, so a stale TLS marker from an earlier connect cannot satisfy
		/// the new one.
		/// </summary>
		internal override void ResetConnectPhase() {
			base.ResetConnectPhase();
			connectPhase = 0;
		}

		/// <summary>
		/// Runs ConnectCore under SyncRoot, starting a timer for the call when a timeout applies
		/// and none is already running. A connect while connecting or connected throws 1105 or 104
		/// before anything changes.
		/// </summary>
		public virtual void ConnectInternal(bool connect) {
			bool useTimeout, resetTimer;
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				// A timeout applies when Timeout is positive, or for a connect with a positive
				// connectionTimeout; the timer is reset here only if no Deadline is already
				// running, so nested calls share the outer one.
				useTimeout = Timeout > 0 || connect && connectionTimeout > 0;
				resetTimer = useTimeout && Deadline == 0;
				if (connect) {
					if (connectionState == 1) {
						throw new ErrorCodeException(1105, "Already connecting. If you want to reconnect, close the current connection first.");
					}

					if (connectionState == 2) {
						throw new ErrorCodeException(104, "Already connected. If you want to reconnect, close the current connection first.");
					}

					if (resetTimer) {
						ResetConnectPhase();
					} else {
						connectPhase = 0;
					}
				}

				try {
					ConnectCore(connect, useTimeout);
				} finally {
					// Only the call that started the timer clears it; if it fired, the connection
					// is reported as dropped.
					if (resetTimer) {
						Deadline = 0L;
						if (TimedOut) {
							OnDisconnected();
						}
					}
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		/// <summary>
		/// Connects or disconnects the socket and, when blocking, pumps events until
		/// connectionState leaves its starting value. For a connect it first resolves the TLS start
		/// mode and proxy, points the socket at proxy or target, and moves to state 1; for a
		/// disconnect it moves to state 3. Timeout changes made here are undone in finally.
		/// </summary>
		internal virtual void ConnectCore(bool connect, bool blocking) {
			int savedTimeout = Timeout;
			long savedDeadline = Deadline;
			bool restoreTimeout = false;
			bool excluded;
			int initialState;
			ErrorCodeException error;
			bool wasConnected;
			// A blocking connect with connectionTimeout set uses it as Timeout for this call; the
			// old value is restored in finally, and Deadline too when KeepDeadline is set.
			if (connect && blocking) {
				if (connectionTimeout > 0) {
					Timeout = connectionTimeout;
					restoreTimeout = true;
				}

				if (Timeout > 0) {
					ResetConnectPhase();
				}

			} else {
				if (!connect && blocking && Timeout > 0) {
					StartTimeout();
				}
			}

			try {
				if (connect) {
					ResolveSslStartMode();
					// Auto-detect runs only when not connected and the settings carry no explicit
					// proxy. A target that the system bypass list exempts gets type 0, so no proxy
					// is used.
					if (!IsConnected() && firewall != null && firewall.GetAutoDetect() && !firewall.HasExplicitSettings()) {
						if (!ProxyChecker.IsBypassed(remoteHost, remotePort, (string) null)) {
							DetectSystemProxy();
						} else {
							firewall.SetFirewallType(0);
						}
					}

					// The user's exception list decides whether the proxy, detected or configured,
					// is used for this target.
					excluded = ProxyChecker.IsBypassed(GetProxyExceptions(), remoteHost, remotePort, (string) null);
					if (firewall != null) {
						firewall.SetEnabled(!excluded);
					}

					// The TCP connection goes to the proxy when one is needed; the real target is
					// then named inside the proxy request.
					if (NeedsFirewall()) {
						socket.SetRemoteHost(firewall.GetHost());
						socket.SetRemotePort(firewall.GetPort());
					} else {
						socket.SetRemoteHost(remoteHost);
						socket.SetRemotePort(remotePort);
					}

					negotiatedAlpn = "";
					connectionState = 1;
					firewallStep = 0;
					lineBuffer.Clear();
					SetLastError(null);
					socket.SetReceiving(true);
				} else {
					// Disconnecting while already disconnected only closes the socket again and
					// returns without changing state.
					if (connectionState == 0) {
						socket.ChangeConnection(false, false);
						return;
					}

					connectionState = 3;
				}

				// Recorded before the socket call, since OnConnected and ProcessIncoming may run
				// during it and read connectMode.
				connectMode = blocking ? 1 : 2;
				initialState = connectionState;
				// A failure to start the connection puts the state back to 0 before rethrowing.
				try {
					socket.ChangeConnection(connect, blocking);
				} catch (ErrorCodeException ex) {
					error = ex;
					connectionState = 0;
					throw error;
				}

				// Example: a blocking connect starts at state 1 and pumps until
				// NotifyConnectResult sets 2 or 0; the loop also keeps going while NegotiateSsl
				// has negotiating set.
				if (connectMode == 1) {
					goto L_1;
				L_0: ;
					try {
						DoEvents();
					} catch (ErrorCodeException ex) {
						// An error while pumping resets to state 0 and closes the socket; the
						// disconnect event is raised only if the connection had reached state 2.
						error = ex;
						wasConnected = connectionState == 2;
						connectionState = 0;
						socket.ChangeConnection(false, false);
						if (wasConnected) {
							NotifyDisconnected(error);
						}

						throw error;
					}
				L_1: ;
					if (initialState == connectionState || negotiating) {
						goto L_0;
					}
				}

			} finally {
				if (restoreTimeout) {
					Timeout = savedTimeout;
					if (KeepDeadline) {
						Deadline = savedDeadline;
					}
				}
			}
		}

		/// <summary>
		/// Fills the proxy settings from the system: on macOS from per-URL lookups, otherwise from
		/// the system proxy string. An HTTPS proxy becomes type 1 and a SOCKS proxy type 3; when
		/// nothing is found the settings are left unchanged.
		/// </summary>
		private void DetectSystemProxy() {
			string proxyHost;
			int proxyPort;
			PathTokenizer entries;
			string socksHost, httpsHost;
			int socksPort, httpsPort;
			string entry;
			int equalsAt, colonAt;
			if (ConnectionBase.IsMacOS()) {
				if (IsCfAvailable()) {
					proxyHost = "";
					proxyPort = -1;
					GetMacProxy("https://" + remoteHost, ref proxyHost, ref proxyPort);
					// The HTTPS lookup comes first; only if it yields no host and port is a SOCKS
					// lookup tried for the same target.
					if (proxyHost.Length > 0 && proxyPort > -1) {
						firewall.SetHost(proxyHost);
						firewall.SetPort(proxyPort);
						firewall.SetFirewallType(1);
						goto L_2;
					}

					object[] parts = new object[4];
					parts[0] = "socks://";
					parts[1] = remoteHost;
					parts[2] = ":";
					parts[3] = remotePort;
					GetMacProxy(string.Concat(parts), ref proxyHost, ref proxyPort);
					if (proxyHost.Length > 0 && proxyPort > -1) {
						firewall.SetHost(proxyHost);
						firewall.SetPort(proxyPort);
						firewall.SetFirewallType(3);
						goto L_2;
					}
				}
			}

			// No system proxy leaves the firewall settings untouched.
			if (!ProxyChecker.HasSystemProxy(raiseProxyReadErrors)) {
				return;
			}

			entries = new PathTokenizer(ProxyChecker.GetSystemProxySettings(raiseProxyReadErrors), ";");
			socksHost = "";
			httpsHost = "";
			socksPort = -1;
			httpsPort = -1;
			goto L_1;
		L_0: ;
			entry = entries.Next();
			equalsAt = entry.IndexOf("=", System.StringComparison.Ordinal);
			colonAt = entry.IndexOf(":", System.StringComparison.Ordinal);
			// Entries look like "socks=host:port" or "https=host:port"; the host runs from after
			// "=" to the first ":", and the port is the trimmed text after it. Example:
			// "https=proxy:8443" gives host "proxy" and port 8443. Other entries such as "http="
			// are ignored.
			if (equalsAt > -1 && colonAt > -1 && entry.StartsWith("socks=", System.StringComparison.Ordinal)) {
				socksHost = PacketUtil.SubstringRange(entry, equalsAt + 1, colonAt);
				socksPort = int.Parse(PacketUtil.Tail(entry, colonAt + 1).Trim());
			} else {
				if (equalsAt > -1 && colonAt > -1 && entry.StartsWith("https=", System.StringComparison.Ordinal)) {
					httpsHost = PacketUtil.SubstringRange(entry, equalsAt + 1, colonAt);
					httpsPort = int.Parse(PacketUtil.Tail(entry, colonAt + 1).Trim());
				}
			}

		L_1: ;
			if (entries.HasMoreTokens()) {
				goto L_0;
			}

			// An HTTPS entry wins over a SOCKS entry when both are present; with neither, the
			// settings stay as they were.
			if (httpsHost.Length > 0 && httpsPort > -1) {
				firewall.SetHost(httpsHost);
				firewall.SetPort(httpsPort);
				firewall.SetFirewallType(1);
			} else {
				if (socksHost.Length > 0 && socksPort > -1) {
					firewall.SetHost(socksHost);
					firewall.SetPort(socksPort);
					firewall.SetFirewallType(3);
				}
			}

		L_2: ;
		}

		public void SetSuppressErrors(bool value) {
			suppressErrors = value;
		}

		public bool IsDisconnected() {
			return connectionState == 0;
		}

		public virtual bool IsConnected() {
			return connectionState == 2;
		}

		public bool IsDisconnecting() {
			return connectionState == 3;
		}

		public virtual void StopReading() {
			SetReadEnabled(false);
		}

		public virtual void StartReading() {
			SetReadEnabled(true);
		}

		/// <summary>
		/// Stored always, but pushed to the socket only while connected; CompleteConnection applies
		/// the stored value when the connection comes up.
		/// </summary>
		public virtual void SetReadEnabled(bool value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				readEnabled = value;
				if (connectionState == 2) {
					socket.SetReceiving(value);
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public bool GetReadEnabled() {
			return readEnabled;
		}

		/// <summary>
		/// Stores a copy of the caller's array and pushes it to the socket only while connected.
		/// </summary>
		public void SetEol(byte[] value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				eol = PacketUtil.CopyBytes(value);
				if (connectionState == 2) {
					socket.SetEol(eol);
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public byte[] GetEol() {
			return eol;
		}

		/// <summary>
		/// Sends a whole file and always closes it afterwards. While it runs, GetBytesAvailable
		/// reports fileBytesSent; an IOException is turned into error 303.
		/// </summary>
		public virtual void SendFile(string path) {
			try {
				sendingFile = true;
				fileBytesSent = 0;
				SendFromStream(new StreamByteSource(new FileStreamSource(path)), true);
			} catch (System.IO.IOException ex) {
				string message = "Could not open file: " + ErrorCodeException.MessageOf(ex);
				throw new ErrorCodeException(303, message);
			}
		}

		public void SendStream(ByteSource source) {
			sendingFile = false;
			SendFromStream(source, closeStreamAfterTransfer);
		}

		/// <summary>
		/// Reads the source in buffers of the socket's send buffer size, or 65536 when that is 0,
		/// and sends each full read in 65536-byte chunks, taking SyncRoot per buffer. Stream errors
		/// become error 305, and the source is closed at the end when closeSource is set, with
		/// errors on close ignored.
		/// </summary>
		public virtual void SendFromStream(ByteSource source, bool closeSource) {
			object syncRoot = default(object);
			bool resetTimer;
			byte[] buffer;
			int count;
			bool lockTaken;
			System.IO.IOException error;
			try {
				try {
					// A non-blocking socket with no timeout cannot wait for the send, so the call
					// is refused with 702.
					if (!socket.GetBlocking() && this.GetTimeout() == 0) {
						throw new ErrorCodeException(702, "This operation cannot be performed in a non-blocking manner.");
					}

					// Starts a timer only when none is running; the finally below clears it and
					// reports a disconnect if it fired.
					resetTimer = Timeout > 0 && Deadline == 0;
					if (resetTimer) {
						ResetConnectPhase();
					}

					try {
						buffer = new byte[GetOutBufferSize() == 0 ? 65536 : (GetOutBufferSize())];
						count = -1;
						goto L_1;
					L_0: ;
						lockTaken = false;
						try {
							System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
							SendChunksDefault(buffer, 0, count, 1);
							if (sendingFile) {
								fileBytesSent += count;
							}

						} finally {
							if (lockTaken) {
								System.Threading.Monitor.Exit(syncRoot);
							}
						}

					L_1: ;
						if ((count = source.Read(buffer, 0, buffer.Length)) > 0) {
							goto L_0;
						}

					} finally {
						if (resetTimer) {
							Deadline = 0L;
							if (TimedOut) {
								OnDisconnected();
							}
						}
					}

				} catch (System.IO.IOException ex) {
					error = ex;
					throw new ErrorCodeException(305, "Cannot read from stream: " + ErrorCodeException.MessageOf(error));
				}

			} finally {
				try {
					if (closeSource && source != null) {
						source.Close();
					}

				} catch (System.IO.IOException ex) {
					error = ex;
				}
			}
		}

		public virtual void SetOutputStream(ByteSource value) {
			outputStream = value;
		}

		/// <summary>
		/// Closes the connection and ignores ErrorCodeException; other exception types still
		/// propagate.
		/// </summary>
		protected internal virtual void DisconnectQuietly() {
			try {
				ConnectCore(false, false);
			} catch (ErrorCodeException ) {
			}
		}

		public void SendNonEmpty(byte[] data) {
			if (data == null || data.Length == 0) {
				return;
			}

			SendInternal(data, 0, data.Length);
		}

		/// <summary>
		/// Writes the given range while connected, with a timer for the call as in SendFromStream.
		/// null data or length 0 returns at once; when not connected it throws 1117.
		/// </summary>
		public virtual void SendInternal(byte[] data, int offset, int length) {
			sendingFile = false;
			bool resetTimer, lockTaken;
			bool flag = data != null && length != 0;
			object syncRoot = default(object);
			if (!(flag)) {
				return;
			}

			lockTaken = false;
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				flag = !(connectionState == 2);
				if (!(flag)) {
					resetTimer = Timeout > 0 && Deadline == 0;
					flag = !(resetTimer);
					if (!(flag)) {
						ResetConnectPhase();
					}

					try {
						socket.Write(data, offset, length);
					} finally {
						flag = !(resetTimer);
						if (!(flag)) {
							Deadline = 0L;
							flag = !(TimedOut);
							if (!(flag)) {
								OnDisconnected();
							}
						}
					}
				} else {
					throw new ErrorCodeException(1117, "Action impossible while not connected.");
				}

			} finally {
				flag = !lockTaken;
				if (!(flag)) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		/// <summary>
		/// Writes data in pieces of at most chunkSize bytes, checking before each piece that the
		/// connection is still up. Example: 150000 bytes with chunkSize 65536 go out as 65536,
		/// 65536 and 18928.
		/// </summary>
		internal void SendChunks(byte[] data, int offset, int length, int mode, int chunkSize) {
			object syncRoot = default(object);
			int count;
			bool lockTaken = false;
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				goto L_1;
			L_0: ;
				if (connectionState != 2) {
					throw new ErrorCodeException(1117, "Action impossible while not connected.");
				}

				count = length > chunkSize ? chunkSize : length;
				socket.WriteChunk(data, offset, count, mode);
				offset += count;
				length -= count;
			L_1: ;
				if (length > 0) {
					goto L_0;
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		internal virtual void SendWithChunkSize(byte[] data, int mode) {
			SendChunks(data, 0, data.Length, mode, 65536);
		}

		internal void SendChunksDefault(byte[] data, int offset, int length, int mode) {
			SendChunks(data, offset, length, mode, 65536);
		}

		/// <summary>
		/// Returns 0 when not connected; while SendFile runs, the bytes sent so far; with a
		/// non-zero Timeout, 0; otherwise the socket's pending byte count.
		/// </summary>
		public virtual int GetBytesAvailable() {
			object syncRoot = default(object);
			bool lockTaken = false;
			int result;
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				if (connectionState != 2) {
					result = 0;
					goto L_1;
				}

				if (sendingFile) {
					result = fileBytesSent;
					goto L_1;
				}

				if (GetTimeout() != 0) {
					result = 0;
					goto L_1;
				}

				result = socket.GetPendingBytes();
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}

		L_1: ;
			return result;
		}

		public virtual bool IsReadyToSend() {
			return readyToSend;
		}

		/// <summary>
		/// Pushed to the socket at once whatever the state; RestoreLineSettings pushes the stored
		/// value again after a proxy handshake.
		/// </summary>
		public void SetMaxLineLength(int value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				maxLineLength = value;
				socket.SetMaxLineLength(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public int GetMaxLineLength() {
			return maxLineLength;
		}

		public bool GetUseHttpPolicyFile() {
			return socket.GetUseHttpPolicyFile();
		}

		public void SetUseHttpPolicyFile(bool value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetUseHttpPolicyFile(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public void SetLinger(bool value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetLingerEnabled(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public bool GetLinger() {
			return socket.GetLingerEnabled();
		}

		public void SetLingerTime(int value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetLingerTime(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public int GetLingerTime() {
			return socket.GetLingerTime();
		}

		public void SetTcpNoDelay(bool value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetNoDelay(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public bool GetTcpNoDelay() {
			return socket.GetNoDelay();
		}

		public virtual void SetTcpKeepAlive(bool value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetKeepAlive(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public virtual bool IsTcpKeepAlive() {
			return socket.GetKeepAlive();
		}

		public void SetKeepAliveTime(int value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetKeepAliveTime(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public int GetKeepAliveTime() {
			return socket.GetKeepAliveTime();
		}

		public virtual void SetKeepAliveInterval(int value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetKeepAliveInterval(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public virtual int GetKeepAliveInterval() {
			return socket.GetKeepAliveInterval();
		}

		public virtual void SetInBufferSize(int value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetReceiveBufferSize(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public int GetInBufferSize() {
			return socket.GetReceiveBufferSize();
		}

		public virtual void SetOutBufferSize(int value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetSendBufferSize(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public int GetOutBufferSize() {
			return socket.GetSendBufferSize();
		}

		internal void SetMaxTransferRate(long value) {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				socket.SetMaxTransferRate(value);
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		internal long GetMaxTransferRate() {
			return socket.GetMaxTransferRate();
		}

		public override void OnBytesSent(int value) {
			base.OnBytesSent(value);
			socket.SetBlocking((value > 0));
		}

		/// <summary>
		/// True only with a settings object, a non-zero type, and the proxy not disabled by
		/// ConnectCore's exception check.
		/// </summary>
		public bool NeedsFirewall() {
			return firewall != null && firewall.GetFirewallType() != 0 && firewall.IsEnabled();
		}

		/// <summary>
		/// An empty or blank user agent sends no User-Agent header.
		/// </summary>
		private string BuildUserAgentHeader() {
			string userAgent = firewall.GetUserAgent();
			string header;
			if (!PacketUtil.HasNoText(userAgent)) {
				header = "User-Agent: " + userAgent + "\r\n";
			} else {
				header = "";
			}

			return header;
		}

		/// <summary>
		/// Sends a CONNECT for remoteHost:remotePort, with basic proxy authorization when the
		/// settings carry any. The connect payload goes after the header lines and before the final
		/// CRLF, so it can add extra header lines.
		/// </summary>
		private void SendHttpConnect() {
			string request, authorization;
			request = "CONNECT " + remoteHost + ":" + remotePort + " HTTP/1.0\r\n";
			authorization = firewall.GetAuthorization();
			if (authorization.Length > 0) {
				request += "Proxy-Authorization: Basic " + authorization + "\r\n";
			}

			request += BuildUserAgentHeader();
			this.SendRaw(PacketUtil.ToBytes(request.ToString()));
			if (connectPayload.Length > 0) {
				this.SendRaw(connectPayload);
			}

			this.SendRaw(ConnectionBase.CrLf);
		}

		/// <summary>
		/// Handles replies from a type 1 proxy. The first complete line is stored as
		/// proxyStatusLine with a trailing carriage return removed; a later empty line ends the
		/// headers and either establishes the tunnel on a 2xx status or throws 118. Every call
		/// passes the data on to OnDataReceived.
		/// </summary>
		private void ProcessHttpProxyResponse(byte[] data, bool lineComplete) {
			int dataLength = data.Length;
			int length;
			if (proxyStatusLine == null) {
				if (lineComplete) {
					authBuffer.AppendRange(data, 0, data.Length);
					length = authBuffer.Length();
					// Example: "HTTP/1.0 200 Connection established\r" is stored without the final
					// "\r", and the data handed to OnDataReceived is one byte shorter too.
					if (authBuffer.ByteAt(length - 1) == '\r') {
						length--;
						dataLength--;
					}

					proxyStatusLine = authBuffer.Slice(0, length);
				} else {
					authBuffer.Append(data);
				}
			} else {
				// Only a complete line that is empty or starts with a carriage return ends the
				// header block.
				if (lineComplete && (data.Length == 0 || data[0] == '\r')) {
					try {
						if (proxyStatusLine[9] == '2') {
							OnTunnelEstablished();
						} else {
							throw new ErrorCodeException(118, "Firewall error. " + PacketUtil.DecodeString(proxyStatusLine, httpErrorEncoding) + ".");
						}
					} catch (System.Exception ) {
						throw new ErrorCodeException(118, "Firewall error. " + PacketUtil.DecodeString(proxyStatusLine, httpErrorEncoding) + ".");
					}
				}
			}

			if (dataLength == data.Length) {
				OnDataReceived(data);
			} else {
				OnDataReceived(PacketUtil.SubArray(data, 0, dataLength));
			}
		}

		/// <summary>
		/// Only types 4 and 5 reach this: 4 uses "NTLM", any other value "Negotiate".
		/// </summary>
		private string GetProxyAuthScheme() {
			return firewall.GetFirewallType() == 4 ? "NTLM" : "Negotiate";
		}

		/// <summary>
		/// Channel binding data from the secure channel when one is attached, otherwise null.
		/// </summary>
		private object GetChannelBindingState() {
			return socket.GetSecureChannel() == null ? null : socket.GetSecureChannel().GetChannelBinding();
		}

		/// <summary>
		/// Builds the next NTLM or Negotiate token as base64 text. An empty challenge gives the
		/// first token, and the proxy's challenge text gives the response. The authenticator is
		/// created on first use, a null token yields "", and any failure becomes error code 0.
		/// </summary>
		internal string GetNtlmToken(string scheme, string user, string password, string host, string challenge) {
			byte[] challengeBytes, tokenBytes;
			string encoded, result;
			if (ntlm == null) {
				ntlm = new NtlmAuthenticator(false, useSystemSspi, extendedProtection);
				ntlm.SetUseNtlmV2(GetNtlmV2());
				ntlm.SetChannelBindings(GetCurrentCertificate());
			}

			try {
				ntlm.SetReuseNtResponse(noLmResponse);
				// The challenge text is decoded with PacketUtil.DecodeToken and then turned into
				// bytes for the authenticator.
				challengeBytes = PacketUtil.ToBytes(PacketUtil.DecodeToken(challenge));
				tokenBytes = ntlm.GetAuthenticationToken(scheme, user, domain, password, host, challengeBytes, GetChannelBindingState());
				if (tokenBytes == null) {
					result = "";
					goto L_1;
				}

				encoded = PacketUtil.BytesToString(PacketUtil.ToBase64(tokenBytes));
				// Line breaks are stripped, because the token must stay on one header line.
				result = encoded.Replace("\r\n", "");
			} catch (System.Exception ex) {
				throw new ErrorCodeException(0, ErrorCodeException.MessageOf(ex));
			}

		L_1: ;
			return result;
		}

		protected internal virtual void SendRaw(byte[] data) {
			socket.SendRaw(data);
		}

		/// <summary>
		/// Sends the first CONNECT with an initial token built from an empty challenge and moves to
		/// step 1 to read the proxy's reply. Here the request already ends with its blank line, so
		/// the connect payload follows the full header block.
		/// </summary>
		private void SendNtlmConnect() {
			string token = this.GetNtlmToken(GetProxyAuthScheme(), firewall.GetUser(), firewall.GetPassword(), GetRemoteHost(), "");
			NotifyProgress(2, GetNtlmLog(), "Info");
			string request;
			request = "CONNECT " + remoteHost + ":" + remotePort + " HTTP/1.0\r\nProxy-Authorization: " + GetProxyAuthScheme() + " " + token + "\r\nProxy-Connection: Keep-Alive\r\n" + BuildUserAgentHeader() + "\r\n";
			this.SendRaw(PacketUtil.ToBytes(request.ToString()));
			if (connectPayload.Length > 0) {
				this.SendRaw(connectPayload);
			}

			firewallStep = 1;
		}

		/// <summary>
		/// Sends a CONNECT without credentials to draw the proxy's digest challenge, then moves to
		/// step 1.
		/// </summary>
		private void SendDigestConnect() {
			string request;
			request = "CONNECT " + remoteHost + ":" + remotePort + " HTTP/1.0\r\nHost: " + remoteHost + ":" + remotePort + "\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\n" + BuildUserAgentHeader() + "\r\n";
			this.SendRaw(PacketUtil.ToBytes(request.ToString()));
			if (connectPayload.Length > 0) {
				this.SendRaw(connectPayload);
			}

			firewallStep = 1;
		}

		/// <summary>
		/// Step machine for a type 8 proxy: step 1 reads the status line, 2 the headers, 3 the
		/// body, 7 a chunk size, 4 sends the authenticated CONNECT and 5 checks its status. A 2xx
		/// at step 1 or 5 sets step 6, restores the saved line settings and establishes the tunnel;
		/// anything but 401, 407 or 2xx disconnects and throws 118.
		/// </summary>
		private void ProcessDigestResponse(byte[] data, bool lineComplete) {
			lineBuffer.Append(data);
			string line;
			int firstSpace, secondSpace;
			string status, reason;
			int code;
			string message, name, value, authorization, request;
			// In single-line mode the method waits until a full line has been appended; in raw
			// mode each block is processed as it arrives.
			bool flag = lineComplete || !socket.GetSingleLineMode();
			if (!(flag)) {
				return;
			}

			line = "";
			firstSpace = 0;
			secondSpace = 0;
			status = "";
			reason = "";
			object[] parts;
			int step = firewallStep;
			switch (step) {
			// Example: "HTTP/1.1 407 Proxy Authentication Required" gives spaces at 8 and 12,
			// status "407", and the reason text after the second space.
			case 1:
				line = lineBuffer.GetString();
				firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
				secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
				status = PacketUtil.SubstringRange(line, firstSpace + 1, secondSpace);
				reason = PacketUtil.Tail(line, secondSpace + 1);
				code = int.Parse(status.Trim());
				switch (code) {
				case 401:

				case 407:
					goto L_1;
				}
				flag = status[0] == '2';
				goto L_0;
			L_1:
				flag = true;
			L_0:
				if (!(flag)) {
					ConnectCore(false, false);
					OnError(118, line);
					parts = new object[4];
					parts[0] = "Firewall error while attempting digest authentication. Expected 401 or 407 but got: ";
					parts[1] = code;
					parts[2] = " ";
					parts[3] = reason;
					message = string.Concat(parts);
					throw new ErrorCodeException(118, message);
				}

				lineBuffer.Clear();
				// A 2xx here means the proxy needs no authentication, so the tunnel is up at once.
				flag = status[0] == '2';
				if (!(flag)) {
					firewallStep = 2;
				} else {
					firewallStep = 6;
					socket.SetSingleLineMode(savedSingleLineMode);
					socket.SetEol(savedEol);
					OnTunnelEstablished();
				}
				break;
			case 2:
				line = lineBuffer.GetString();
				// The blank line ends the headers: chunked bodies go to step 7 to read a size
				// line, others go to step 3 in raw mode so the body is counted byte by byte.
				flag = !(line.Length == 0);
				if (!(flag)) {
					flag = !chunked;
					if (!(flag)) {
						firewallStep = 7;
						break;
					}

					firewallStep = 3;
					socket.SetSingleLineMode(false);
					socket.SetEol(ConnectionBase.EmptyBytes);
				}

				name = HttpHeaderParser.GetHeaderName(line);
				value = HttpHeaderParser.GetHeaderValue(line);
				flag = !PacketUtil.SameIgnoreCase(name, "Content-Length");
				if (!(flag)) {
					contentLength = int.Parse(value.Trim());
					contentRead = 0;
					chunked = false;
				} else {
					flag = !PacketUtil.SameIgnoreCase(name, "Proxy-Authenticate");
					if (!(flag)) {
						// Only a challenge whose scheme starts with "digest", in any case, is
						// parsed.
						flag = !value.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim().StartsWith("digest", System.StringComparison.Ordinal);
						if (!(flag)) {
							digest.ParseChallenge(value);
						}
					} else {
						flag = !PacketUtil.SameIgnoreCase(name, "Transfer-Encoding");
						if (!(flag)) {
							flag = value.Length <= 0 || !PacketUtil.SameIgnoreCase(value, "Chunked");
							if (!(flag)) {
								chunked = true;
							}
						}
					}
				}
				break;
			// The chunk size line is hex; example "1a" gives 26. A zero size switches to raw mode
			// and moves to step 4, so the authenticated request goes out when the next data
			// arrives.
			case 7:
				try {
					contentLength = int.Parse(lineBuffer.GetString().Trim(), System.Globalization.NumberStyles.HexNumber);
					contentRead = 0;
					flag = contentLength == 0;
					if (!(flag)) {
						firewallStep = 3;
					} else {
						socket.SetSingleLineMode(false);
						socket.SetEol(ConnectionBase.EmptyBytes);
						firewallStep = 4;
					}
				} catch (System.Exception ex) {
					throw new ErrorCodeException(118, "Failed to parse trunked length: " + ErrorCodeException.MessageOf(ex));
				}
				break;
			case 3:
				contentRead += data.Length;
				// Example, not chunked: Content-Length 120 arriving as 100 then 20 bytes; the
				// second call reaches 120 and falls through to step 4 to send the request.
				flag = chunked || contentRead >= contentLength;
				if (!(flag)) {
					break;
				}

				flag = !chunked;
				if (!(flag)) {
					flag = contentRead >= contentLength;
					if (!(flag)) {
						contentRead += 2;
					} else {
						firewallStep = 7;
					}

					break;
				}

				firewallStep = 4;
				goto case 4;
			// Builds the digest response for CONNECT with the request URI from the settings and
			// sends it with the proxy's credentials; step 5 then reads the answer.
			case 4:
				digest.SetCredentials(firewall.GetUser(), firewall.GetPassword());
				digest.ComputeResponse("CONNECT", firewall.GetRequestUri(), ConnectionBase.EmptyBytes);
				authorization = digest.GetAuthorizationHeader();
				parts = new object[9];
				parts[0] = "CONNECT ";
				parts[1] = GetRemoteHost();
				parts[2] = ":";
				parts[3] = GetRemotePort();
				parts[4] = " HTTP/1.0\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\nProxy-Authorization: ";
				parts[5] = authorization;
				parts[6] = "\r\n";
				parts[7] = BuildUserAgentHeader();
				parts[8] = "\r\n";
				request = string.Concat(parts);
				this.SendRaw(PacketUtil.ToBytes(request));
				firewallStep = 5;
				break;
			// After the authenticated CONNECT only a 2xx status is accepted; the error reported
			// through OnError carries authBuffer's text.
			case 5:
				line = lineBuffer.GetString();
				firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
				secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
				status = PacketUtil.SubstringRange(line, firstSpace + 1, secondSpace);
				reason = PacketUtil.Tail(line, secondSpace + 1);
				flag = status[0] == '2';
				if (!(flag)) {
					ConnectCore(false, false);
					OnError(118, authBuffer.GetString());
					message = "Firewall error after digest authentication. Expected a status code beginning with 2 but got: " + status + " " + reason;
					throw new ErrorCodeException(118, message);
				}

				lineBuffer.Clear();
				firewallStep = 6;
				socket.SetSingleLineMode(savedSingleLineMode);
				socket.SetEol(savedEol);
				OnTunnelEstablished();
				break;
			}
			// The buffer is cleared after every step, so each call starts a new line.
			lineBuffer.Clear();
		}

		/// <summary>
		/// Step machine for NTLM and Negotiate proxies: step 1 reads the status line, 2 the
		/// headers, 3 the body, 6 a chunk size, 4 checks the status after the second CONNECT, and 5
		/// waits for the blank line that ends the final reply's headers. Only then are the saved
		/// line settings restored and the tunnel established.
		/// </summary>
		private void ProcessNtlmResponse(byte[] data, bool lineComplete) {
			lineBuffer.Append(data);
			string line;
			int firstSpace, secondSpace;
			string status, reason;
			int code;
			string message, name, value, scheme, token, request;
			bool flag = lineComplete || !socket.GetSingleLineMode();
			if (!(flag)) {
				return;
			}

			line = "";
			firstSpace = 0;
			secondSpace = 0;
			status = "";
			reason = "";
			object[] parts;
			int step = firewallStep;
			switch (step) {
			case 1:
				line = lineBuffer.GetString();
				firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
				secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
				status = PacketUtil.SubstringRange(line, firstSpace + 1, secondSpace);
				reason = PacketUtil.Tail(line, secondSpace + 1);
				code = int.Parse(status.Trim());
				switch (code) {
				case 401:

				case 407:
					goto L_1;
				}
				flag = status[0] == '2';
				goto L_0;
			L_1:
				flag = true;
			L_0:
				if (!(flag)) {
					ConnectCore(false, false);
					OnError(118, line);
					parts = new object[4];
					parts[0] = "Firewall error while attempting NTLM authentication. Expected 401 or 407 but got: ";
					parts[1] = code;
					parts[2] = " ";
					parts[3] = reason;
					message = string.Concat(parts);
					throw new ErrorCodeException(118, message);
				}

				lineBuffer.Clear();
				// A 2xx means no challenge was required, so the parser skips to step 5 and waits
				// for the end of the headers.
				firewallStep = status[0] == '2' ? 5 : 2;
				goto L_2;
			case 2:
				line = lineBuffer.GetString();
				name = HttpHeaderParser.GetHeaderName(line);
				value = HttpHeaderParser.GetHeaderValue(line);
				flag = !PacketUtil.SameIgnoreCase(name, "Content-Length");
				if (!(flag)) {
					contentLength = int.Parse(value.Trim());
					contentRead = 0;
				} else {
					flag = !PacketUtil.SameIgnoreCase(name, "Proxy-Authenticate");
					if (!(flag)) {
						scheme = GetProxyAuthScheme();
						// The challenge is the header value after the scheme and a space. Example:
						// "NTLM TlRM..." stores "TlRM..." in authBuffer; a value no longer than
						// the scheme plus one stores nothing.
						flag = value.Length <= (scheme.Length + 1);
						if (!(flag)) {
							authBuffer.SetText(PacketUtil.Tail(value, scheme.Length + 1));
						}
					} else {
						flag = !PacketUtil.SameIgnoreCase(name, "Transfer-Encoding");
						if (!(flag)) {
							flag = value.Length <= 0 || !PacketUtil.SameIgnoreCase(value, "Chunked");
							if (!(flag)) {
								chunked = true;
							}
						}
					}
				}

				// A complete empty line ends the headers: chunked bodies go to step 6 for a size
				// line, others to step 3 in raw mode.
				flag = !lineComplete || data.Length != 0;
				if (!(flag)) {
					firewallStep = chunked ? 6 : 3;
					flag = !(firewallStep == 3);
					if (!(flag)) {
						socket.SetEol(ConnectionBase.EmptyBytes);
						socket.SetSingleLineMode(false);
					}
				}

				lineBuffer.Clear();
				// With no body at all, step 3 runs at once, so the second CONNECT is not left
				// waiting for data that never comes.
				flag = firewallStep != 3 || contentLength != 0;
				if (!(flag)) {
					goto case 3;
				}

				goto L_2;
			// Counts buffered body bytes; once the count reaches contentLength the socket returns
			// to CRLF line mode, and either the next chunk size is read or the response token is
			// sent.
			case 3:
				contentRead += lineBuffer.Length();
				lineBuffer.Clear();
				flag = contentRead < contentLength;
				if (!(flag)) {
					socket.SetEol(ConnectionBase.CrLf);
					socket.SetSingleLineMode(true);
					// A chunked reply with a non-empty chunk goes back to step 6 for the next
					// size; a zero-size chunk or a plain body leads to the second request.
					flag = !chunked || contentLength <= 0;
					if (!(flag)) {
						firewallStep = 6;
						goto L_2;
					}

					// The token answers the challenge kept in authBuffer; the body counters are
					// reset for the proxy's next reply.
					token = this.GetNtlmToken(GetProxyAuthScheme(), firewall.GetUser(), firewall.GetPassword(), GetRemoteHost(), authBuffer.GetString());
					parts = new object[11];
					parts[0] = "CONNECT ";
					parts[1] = GetRemoteHost();
					parts[2] = ":";
					parts[3] = GetRemotePort();
					parts[4] = " HTTP/1.0\r\nProxy-Authorization: ";
					parts[5] = GetProxyAuthScheme();
					parts[6] = " ";
					parts[7] = token;
					parts[8] = "\r\nProxy-Connection: Keep-Alive\r\n";
					parts[9] = BuildUserAgentHeader();
					parts[10] = "\r\n";
					request = string.Concat(parts);
					this.SendRaw(PacketUtil.ToBytes(request));
					chunked = false;
					contentRead = contentLength = 0;
					firewallStep = 4;
				}

				goto L_2;
			// A non-empty size line sets contentLength from hex and switches to raw mode for step
			// 3; an empty line is skipped.
			case 6:
				flag = lineBuffer.Length() <= 0;
				if (!(flag)) {
					contentLength = int.Parse(lineBuffer.GetString().Trim(), System.Globalization.NumberStyles.HexNumber);
					contentRead = 0;
					firewallStep = 3;
					socket.SetEol(ConnectionBase.EmptyBytes);
					socket.SetSingleLineMode(false);
				}

				lineBuffer.Clear();
				goto L_2;
			// Only a 2xx is accepted after the authenticated CONNECT; on success step 5 waits for
			// the end of the headers.
			case 4:
				line = lineBuffer.GetString();
				firstSpace = line.IndexOf(" ", System.StringComparison.Ordinal);
				secondSpace = line.IndexOf(" ", firstSpace + 1, System.StringComparison.Ordinal);
				status = PacketUtil.SubstringRange(line, firstSpace + 1, secondSpace);
				reason = PacketUtil.Tail(line, secondSpace + 1);
				flag = status[0] == '2';
				if (!(flag)) {
					ConnectCore(false, false);
					OnError(118, authBuffer.GetString());
					message = "Firewall error after NTLM authentication. Expected a status code beginning with 2 but got: " + status + " " + reason;
					throw new ErrorCodeException(118, message);
				}

				lineBuffer.Clear();
				firewallStep = 5;
				goto L_2;
			case 5:
				break;
			default:
				goto L_2;
			}
			lineBuffer.Clear();
			// Reached from step 5: a complete empty line marks the end of the proxy's final reply.
			flag = !lineComplete || data.Length != 0;
			if (!(flag)) {
				socket.SetSingleLineMode(savedSingleLineMode);
				socket.SetEol(savedEol);
				OnTunnelEstablished();
			}
		L_2: ;
		}

		/// <summary>
		/// Sends a SOCKS4 connect request, laid out as version 4, command 1, port high and low
		/// bytes, four IPv4 bytes, the user name and a terminating zero. A host name is resolved
		/// locally first, since this form carries only an address.
		/// </summary>
		private void SendSocks4Request() {
			byte[] address = this.EncodeSocksAddress(remoteHost);
			byte[] user, request;
			// A first byte other than 1 means EncodeSocksAddress produced the name form, so the
			// host is resolved and re-encoded; a resolve failure becomes error 118.
			if (address[0] != 1) {
				try {
					remoteHost = DictionaryUtil.ResolveHost(remoteHost, GetUseIPv6());
					address = this.EncodeSocksAddress(remoteHost);
				} catch (System.Exception ) {
					throw new ErrorCodeException(118, "Firewall error. Only resolved ip addresses are accepted.");
				}
			}

			user = PacketUtil.ToBytes(firewall.GetUser());
			// Example: user "bob" gives 3 + 9 = 12 bytes; port 1080 is written as 0x04, 0x38.
			request = new byte[user.Length + 9];
			request[0] = 4;
			request[1] = 1;
			request[2] = (byte) (remotePort >> 8);
			request[3] = (byte) (remotePort & 0xff);
			SystemClock.CopyArray(address, 1, request, 4, 4);
			SystemClock.CopyArray(user, 0, request, 8, user.Length);
			request[request.Length - 1] = 0;
			this.SendRaw(request);
		}

		/// <summary>
		/// The SOCKS4 reply is 8 bytes long (OnConnected limits the line to 8), and byte 1 holds
		/// the status: 90 establishes the tunnel and any other code throws 118 with its message.
		/// </summary>
		private void ProcessSocks4Response(byte[] data, bool lineComplete) {
			string detail;
			if (data[1] == 90) {
				OnTunnelEstablished();
			} else {
				try {
					detail = data[1] + ": " + socks4Errors[data[1] - 90];
				} catch (System.Exception ) {
					detail = data[1] + ": <not known>";
				}

				throw new ErrorCodeException(118, "Firewall error. " + detail + ".");
			}
		}

		private void SendSocks4aRequest() {
			byte[] user = PacketUtil.ToBytes(firewall.GetUser());
			byte[] host = PacketUtil.ToBytes(remoteHost);
			int hostLength = host.Length;
			byte[] request = new byte[(8 + user.Length + 1 + hostLength + 1)];
			request[0] = 4;
			request[1] = 1;
			request[2] = (byte) (remotePort >> 8);
			request[3] = (byte) (remotePort & 0xff);
			request[4] = 0;
			request[5] = 0;
			request[6] = 0;
			request[7] = 1;
			SystemClock.CopyArray(user, 0, request, 8, user.Length);
			request[8 + user.Length] = 0;
			SystemClock.CopyArray(host, 0, request, 9 + user.Length, hostLength);
			request[request.Length - 1] = 0;
			this.SendRaw(request);
		}

		/// <summary>
		/// Offers two SOCKS5 methods: 0, no authentication, and 2, user name and password.
		/// </summary>
		private void SendSocks5Greeting() {
			byte[] greeting = new byte[4];
			greeting[0] = 5;
			greeting[1] = 2;
			greeting[2] = 0;
			greeting[3] = 2;
			this.SendRaw(greeting);
		}

		/// <summary>
		/// User name and password request, as version 1, user length, user, password length,
		/// password. Lengths are stored in one byte each.
		/// </summary>
		private void SendSocks5Credentials() {
			byte[] user = PacketUtil.ToBytes(firewall.GetUser());
			byte[] password = PacketUtil.ToBytes(firewall.GetPassword());
			byte[] request = new byte[3 + user.Length + password.Length];
			request[0] = 1;
			request[1] = (byte) user.Length;
			SystemClock.CopyArray(user, 0, request, 2, user.Length);
			request[2 + user.Length] = (byte) password.Length;
			SystemClock.CopyArray(password, 0, request, 3 + user.Length, password.Length);
			this.SendRaw(request);
		}

		private byte[] EncodeSocksAddress(string host) {
			PathTokenizer labels = new PathTokenizer(host, ".");
			byte[] address = new byte[5];
			address[0] = 1;
			int index = 1;
			goto L_1;
		L_0: ;
			byte hostLength;
			byte[] result;
			try {
				if (index <= 4) {
					address[index++] = (byte) int.Parse(labels.Next().Trim());
				} else {
					index = 6;
					goto L_2;
				}
			} catch (System.FormatException ) {
				index = 6;
			}

		L_1: ;
			if (labels.HasMoreTokens()) {
				goto L_0;
			}

		L_2: ;
			if (index == 1 || index == 6) {
				hostLength = (byte) host.Length;
				address = new byte[hostLength + 2];
				address[0] = 3;
				address[1] = hostLength;
				SystemClock.CopyArray(PacketUtil.ToBytes(host), 0, address, 2, hostLength);
			}

			result = address;
			return result;
		}

		private void SendSocks5Request() {
			socksBoundAddress = null;
			// The reply header is read as 5 bytes: version, reply code, reserved, address type and
			// the first address byte.
			socket.SetMaxLineLength(5);
			// With FirewallListener (useSocksBind) set, a BIND is sent instead of a CONNECT. The
			// local and remote endpoints are cleared so that ProcessSocks5Address can fill them
			// from the two BIND replies.
			if (useSocksBind) {
				boundLocalHost = "";
				boundLocalPort = 0;
				remoteHost = "";
				remotePort = 0;
				SendSocks5Bind();
			} else {
				SendSocks5Connect();
			}
		}

		/// <summary>
		/// SOCKS5 CONNECT: version 5, command 1, reserved 0, the encoded address, then the port
		/// high and low bytes.
		/// </summary>
		private void SendSocks5Connect() {
			byte[] address = this.EncodeSocksAddress(remoteHost);
			int addressLength = address.Length;
			byte[] request = new byte[(addressLength + 5)];
			request[0] = 5;
			request[1] = 1;
			request[2] = 0;
			SystemClock.CopyArray(address, 0, request, 3, addressLength);
			request[3 + addressLength] = (byte) (remotePort >> 8);
			request[4 + addressLength] = (byte) (remotePort & 0xff);
			this.SendRaw(request);
		}

		/// <summary>
		/// SOCKS5 BIND: command 2 with the address encoded from an empty host and port 0.
		/// </summary>
		private void SendSocks5Bind() {
			byte[] address = this.EncodeSocksAddress("");
			int addressLength = address.Length;
			byte[] request = new byte[(addressLength + 5)];
			request[0] = 5;
			request[1] = 2;
			request[2] = 0;
			SystemClock.CopyArray(address, 0, request, 3, addressLength);
			request[3 + addressLength] = 0;
			request[4 + addressLength] = 0;
			this.SendRaw(request);
		}

		/// <summary>
		/// Works out from the address type how many bytes remain after the 5-byte header, then sets
		/// the next read to that length. Type 1: 3 address bytes plus 2 port bytes, 5 in all. Type
		/// 3: the first byte is the name length, plus 2 for the port. Type 4: 15 address bytes plus
		/// the port, 17 in all. Any other type throws 118.
		/// </summary>
		private void ReadSocks5AddressType(byte addressType, byte firstByte) {
			int remaining;
			string prefix;
			byte type = addressType;
			switch (type) {
			case 1:
				prefix = (firstByte & 255) + ".";
				remaining = 5;
				break;
			case 3:
				prefix = "";
				// Example: a 9-character name gives 11 remaining bytes.
				remaining = (byte) (firstByte + 2);
				break;
			case 4:

				prefix = PacketUtil.HexByte(firstByte) + ":";
				remaining = 17;
				break;
			default:
				throw new ErrorCodeException(118, "Firewall error. " + PacketUtil.ToPrintable(proxyStatusLine) + ".");
			}

			if (useSocksBind) {
				socksBoundAddress = prefix;
			}

			firewallStep = 4;
			socket.SetMaxLineLength(remaining);
		}

		/// <summary>
		/// Finishes a SOCKS5 reply. For CONNECT, socksBoundAddress is null and the tunnel is
		/// established. For BIND, the address text is completed and the port is read from the two
		/// bytes after it.
		/// </summary>
		private void ProcessSocks5Address(byte[] data) {
			int port, index;
			if (socksBoundAddress == null) {
				OnTunnelEstablished();
			} else {
				try {
					if (socksBoundAddress.EndsWith(".", System.StringComparison.Ordinal)) {
						ProxiedSocket self = this;
						object prefix = self.socksBoundAddress;
						object[] parts = new object[6];
						parts[0] = prefix;
						parts[1] = data[0] & 255;
						parts[2] = ".";
						parts[3] = data[1] & 255;
						parts[4] = ".";
						parts[5] = data[2] & 255;
						self.socksBoundAddress = string.Concat(parts);
						index = 3;
					} else {
						// Name form: the name is all but the last two bytes, which hold the port.
						if (socksBoundAddress.Length == 0) {
							index = data.Length - 2;
							socksBoundAddress = PacketUtil.GetAscii(data, 0, index);
						} else {
							// IPv6 form: the 15 remaining address bytes are appended as hex, with
							// a colon after each but the last, and the port sits at offsets 15 and
							// 16.
							index = 0;
							goto L_1;
						L_0: ;
							socksBoundAddress += PacketUtil.HexByte(data[index]);
							if (index < 14) {
								socksBoundAddress += ":";
							}

							index++;
						L_1: ;
							if (index < 15) {
								goto L_0;
							}
						}
					}

					// Any index or format failure while reading is reported as firewall error 118.
					port = ((data[index] & 255) << 8) | (data[index + 1] & 255);
				} catch (System.Exception ) {
					throw new ErrorCodeException(118, "Firewall error. " + PacketUtil.ToPrintable(proxyStatusLine) + ".");
				}

				// boundLocalHost is empty only on the first BIND reply, because SendSocks5Request
				// cleared it.
				if (boundLocalHost.Length != 0) {
					remoteHost = socksBoundAddress;
					remotePort = port;
					OnTunnelEstablished();
				} else {
					boundLocalHost = socksBoundAddress;
					boundLocalPort = port;
					firewallStep = 3;
				}

				socksBoundAddress = null;
			}
		}

		/// <summary>
		/// Dispatches a SOCKS5 reply by firewallStep. Step 1 picks the authentication path from the
		/// chosen method, step 2 checks the credentials status, step 3 checks the request reply
		/// code and parses the address type, and step 4 finishes the address.
		/// </summary>
		private void ProcessSocks5Response(byte[] data, bool lineComplete) {
			string detail;
			int step = firewallStep;
			switch (step) {
			case 1:
				if (data[1] == 2) {
					firewallStep = 2;
					SendSocks5Credentials();
				} else {
					if (data[1] == 0) {
						firewallStep = 3;
						SendSocks5Request();
					} else {
						// Method 255 means the proxy accepted none of the offered methods; any
						// other unknown method is refused with the same message.
						if (data[1] == 255) {
							firewallStep = 0;
							throw new ErrorCodeException(118, "Firewall error. Authentication method not accepted by server.");
						} else {
							throw new ErrorCodeException(118, "Firewall error. Authentication method not accepted by server.");
						}
					}
				}
				break;
			case 2:
				if (data[1] == 0) {
					firewallStep = 3;
					SendSocks5Request();
				} else {
					throw new ErrorCodeException(118, "Firewall error. User " + firewall.GetUser() + " not accepted.");
				}
				break;
			// Example: reply code 5 is reported as "5: Connection refused."
			case 3:
				if (data[1] == 0) {
					ReadSocks5AddressType(data[3], data[4]);
				} else {
					try {
						detail = (int) data[1] + ": " + socks5Errors[(int) data[1]];
					} catch (System.Exception ) {
						detail = (int) data[1] + ": Unassigned";
					}

					throw new ErrorCodeException(118, "Firewall error." + detail + ".");
				}
				break;
			case 4:
				ProcessSocks5Address(data);
				break;
			}
		}

		/// <summary>
		/// Reapplies the user's line settings after the handshake has replaced the socket's own.
		/// </summary>
		private void RestoreLineSettings() {
			socket.SetEol(eol);
			socket.SetMaxLineLength(maxLineLength);
			socket.SetSingleLineMode(singleLineMode);
		}

		protected internal virtual void OnSocketAttached(object value) {
		}

		/// <summary>
		/// Called when the TCP connection to the target or proxy completes or fails. Without a
		/// proxy the tunnel is established at once; with one, the socket's line settings are saved,
		/// the line mode is set for the proxy's replies, and the first proxy request is sent. Any
		/// ErrorCodeException closes the socket and is stored as LastError.
		/// </summary>
		internal void OnConnected(ErrorCodeException error) {
			if (error != null) {
				LogEvent("Remote host disconnected.", error);
				SetLastError(error);
				NotifyConnectResult(error);
			} else {
				ClearLastError();
				MarkActivity();
				try {
					// A proxy of type 0 or one disabled for this target means the TCP connection
					// itself is the tunnel.
					if (firewall == null || firewall.GetFirewallType() == 0 || !firewall.IsEnabled()) {
						OnTunnelEstablished();
					} else {
						savedSingleLineMode = socket.GetSingleLineMode();
						savedEol = socket.GetEol();
						socket.SetSingleLineMode(false);
						switch (firewall.GetFirewallType()) {
						case 1:
							// The HTTP proxy reply is collected up to the header terminator.
							socket.SetEol(ConnectionBase.HeaderTerminator);
							authBuffer.Clear();
							proxyStatusLine = null;
							SendHttpConnect();
							goto L_0;
						case 8:
							// Digest, NTLM and Negotiate proxies are parsed line by line.
							socket.SetSingleLineMode(true);
							authBuffer.Clear();
							proxyStatusLine = null;
							digest.Reset();
							SendDigestConnect();
							goto L_0;
						case 4:

						case 5:
							socket.SetSingleLineMode(true);
							authBuffer.Clear();
							proxyStatusLine = null;
							SendNtlmConnect();
							goto L_0;
						case 2:
							// SOCKS4 and SOCKS4a replies are fixed 8-byte records read without a
							// terminator.
							socket.SetEol(ConnectionBase.EmptyBytes);
							socket.SetMaxLineLength(8);
							SendSocks4Request();
							goto L_0;
						case 10:
							socket.SetEol(ConnectionBase.EmptyBytes);
							socket.SetMaxLineLength(8);
							SendSocks4aRequest();
							goto L_0;
						case 3:
							break;
						default:
							goto L_0;
						}

						// SOCKS5 starts by reading the 2-byte method reply to the greeting.
						firewallStep = 1;
						socket.SetEol(ConnectionBase.EmptyBytes);
						socket.SetMaxLineLength(2);
						SendSocks5Greeting();
					}

				L_0: ;
				} catch (ErrorCodeException ex) {
					SetLastError(ex);
					if (connectMode == 1) {
						connectionState = 0;
					}

					try {
						socket.ChangeConnection(false, false);
					} catch (ErrorCodeException ) {
					}
				}
			}
		}

		/// <summary>
		/// Routes each block of incoming data. While connected, it goes to a waiting ReadUntil or
		/// to outputStream, and then to the listener, whole or in frames. Before that, it feeds the
		/// proxy parser for the firewall type, or, with no proxy, waits for the connect to finish.
		/// </summary>
		internal void ProcessIncoming(byte[] data, bool lineComplete) {
			bool connected;
			object connectionToken;
			// Once an error is recorded, incoming data is ignored until LastError is cleared,
			// which ConnectCore does at the next connect.
			if (base.LastError == null) {
				connected = connectionState == 2;
				if (connected) {
					if (readResult == null) {
						lineBuffer.Write(data, 0, reduceMemoryAllocation ? bufferChunkSize : (data.Length));
						// A read completes on a full line, or when readLength is set and enough
						// bytes are buffered; reading then stops and waiters on SyncRoot are
						// woken.
						if (lineComplete || readLength > 0 && lineBuffer.Length() >= readLength) {
							SetReadEnabled(false);
							if (readEncoding == null) {
								readResult = lineBuffer.GetString();
							} else {
								readResult = PacketUtil.DecodeString(lineBuffer.ToArray(), readEncoding);
							}

							lineBuffer.Clear();
							DictionaryUtil.PulseAll(((ConnectionBase) this).SyncRoot);
						}
					} else {
						try {
							if (outputStream != null) {
								outputStream.Write(data, 0, reduceMemoryAllocation ? bufferChunkSize : data.Length);
							}
						} catch (System.Exception ex) {
							SetLastError(ex);
						}
					}

					// The data is also passed to the listener after a ReadUntil or outputStream
					// has taken it.
					if (frameSize <= 0) {
						NotifyData(data, lineComplete);
					} else {
						this.DeliverFrames(data, 0, reduceMemoryAllocation ? bufferChunkSize : data.Length, lineComplete);
					}
				} else {
					try {
						if (firewall == null || firewall.GetFirewallType() == 0 || !firewall.IsEnabled()) {
							connectionToken = socket.GetConnectionToken();
							goto L_1;
						L_0:
							DictionaryUtil.Wait(((ConnectionBase) this).SyncRoot, 100);
							if (connectionState == 2) {
								ProcessIncoming(data, lineComplete);
								goto L_2;
							}

						L_1:
							if (connectionToken == socket.GetConnectionToken() && !(connectionState == 3)) {
								goto L_0;
							}

						L_2: ;
						} else {
							// The type 1 parser calls OnDataReceived itself with trimmed data, so
							// it is skipped here for that type.
							if (firewall.GetFirewallType() != 1) {
								OnDataReceived(data);
							}

							switch (firewall.GetFirewallType()) {
							case 1:
								ProcessHttpProxyResponse(data, lineComplete);
								goto L_3;
							case 8:
								ProcessDigestResponse(data, lineComplete);
								goto L_3;
							case 4:

							case 5:
								ProcessNtlmResponse(data, lineComplete);
								goto L_3;
							case 2:

							case 10:
								ProcessSocks4Response(data, lineComplete);
								goto L_3;
							case 3:
								break;
							default:
								goto L_3;
							}

							ProcessSocks5Response(data, lineComplete);
						}

					L_3: ;
					} catch (ErrorCodeException ex) {
						// Handshake failures are handled as in OnConnected: stored, state reset in
						// blocking mode, socket closed.
						SetLastError(ex);
						if (connectMode == 1) {
							connectionState = 0;
						}

						try {
							socket.ChangeConnection(false, false);
						} catch (ErrorCodeException ) {
						}
					}
				}
			}
		}

		protected internal virtual void OnDataReceived(byte[] data) {
		}

		/// <summary>
		/// Reports a failed or lost connection: failure of the connect while in state 1, or a
		/// disconnect from any later state other than 0. Without a stored error, the connect
		/// failure uses code 32000.
		/// </summary>
		internal void OnConnectFailed(ErrorCodeException error) {
			if (error != null) {
				SetLastError(error);
			}

			StopTimer();
			connectPhase = 0;
			if (connectionState == 1) {
				NotifyConnectResult(base.LastError == null ? new ErrorCodeException(32000, "Could not establish connection.") : base.LastError);
			} else {
				if (connectionState != 0) {
					NotifyDisconnected(base.LastError);
				}
			}

			if (firewall != null) {
				firewall.SetConnected(false);
			}
		}

		/// <summary>
		/// Only a connection that reached state 2 is handed to HandleClose.
		/// </summary>
		internal void OnClosing(ErrorCodeException error) {
			if (connectionState == 2) {
				HandleClose(error);
			}
		}

		/// <summary>
		/// With sslStartMode 1 the ready event waits for connectPhase 3, which the TLS handshake
		/// callbacks set. Otherwise it waits for state 2.
		/// </summary>
		internal void TryFinishConnect() {
			bool ready = connectionState == 2;
			if (sslStartMode == 1) {
				ready = connectPhase == 3;
			}

			if (ready) {
				RaiseReadyToSend();
			}
		}

		internal void ClearReadyToSend() {
			readyToSend = false;
		}

		/// <summary>
		/// Builds and configures a secure channel for the chosen security API, attaches it to the
		/// socket, and, when timeoutSeconds is above 0, waits for the handshake result. Runs under
		/// SyncRoot with negotiating set, so ConnectCore's blocking loop keeps pumping meanwhile.
		/// </summary>
		private bool NegotiateSsl(int timeoutSeconds) {
			object syncRoot = default(object);
			bool useInternal;
			TlsConnectionBase channel;
			long deadline;
			int initialState;
			PlatformSslStream platformStream;
			TlsConnection tlsConnection;
			bool lockTaken = false;
			bool result;
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				ConfigureSslProvider();
				useInternal = UsesInternalSecurityApi();
				try {
					negotiating = true;
					channel = null;
					if (!useInternal) {
						if (!ConnectionBase.IsPlatformApiAvailable()) {
							throw new ErrorCodeException(702, "Functionality not available on " + App.Cryptography.NtlmProviderBase.GetPlatformName() + ".");
						}

						// The platform channel only keeps a session of type SslSessionKey; another
						// type is dropped so it is not offered for resumption.
						channel = new PlatformSslStream(sslClientMode, useDefaultCredentials, GetCipherStrength(), GetSslProviderName(), GetSecurityFlags(), reuseSslSession, certChainFlags, includeCertChain);
						((PlatformSslStream) channel).SetAlpnProtocols(alpnProtocols);
						((PlatformSslStream) channel).SetCertFilter(certFilter);
						if (session != null && !(session is SslSessionKey)) {
							session = null;
						}

						LogInfo("Using platform security API.");
					} else {
						// The internal channel only keeps a session of type SessionState.
						channel = new TlsConnection(sslClientMode, GetSecurityFlags());
						((TlsConnection) channel).SetUseExplicitNonce(allowPlatformAes);
						((TlsConnection) channel).SetSignatureAlgorithmList(tls12SignatureAlgorithms);
						((TlsConnection) channel).SetNamedGroupList(tls12SupportedGroups);
						((TlsConnection) channel).SetTls13SignatureSchemes(tls13SignatureAlgorithms);
						((TlsConnection) channel).SetTls13Groups(tls13SupportedGroups);
						((TlsConnection) channel).SetDefaultKeyShareGroups(tls13KeyShareGroups);
						((TlsConnection) channel).SetServerNameList(alpnProtocols);
						((TlsConnection) channel).SetExtraExtensions(sslExtensions);
						((TlsConnection) channel).SetAllowInsecureCiphers(allowWeakDhKeys);
						((TlsConnection) channel).SetRsaKeyBits(preferredDhGroupBits);
						((TlsConnection) channel).SetRequiredSubject(caCertFilePaths);
						((TlsConnection) channel).SetLogMessages(logSslPackets);
						((TlsConnection) channel).SetCertificateChainPath(caCerts);
						((TlsConnection) channel).SetVerificationPolicy(certFilter);
						((TlsConnection) channel).SetRevocationCheck(revocationCheck);
						((TlsConnection) channel).SetOcspResponderUrl(serverCaCerts);
						((TlsConnection) channel).SetKeyLogFile(sslKeyLogFile);
						if (session != null && !(session is SessionState)) {
							session = null;
						}

						LogInfo("Using internal security API.");
					}

					// Cipher names are checked for the chosen API before the channel is attached,
					// so an unknown name fails the connect with 202.
					ValidateCipherSuites(useInternal, sslAlgorithms);
					channel.SetOwner(this);
					channel.SetLocalCertificate(serverCertificate);
					channel.SetRequireClientCertificate(GetRequireClientCertificate());
					channel.SetResumableSession(session);
					channel.SetSessionCache(securityContext);
					channel.SetProtocolFlags(enabledProtocols);
					// As client, the server name is sslServerName or, when that is blank, the
					// remote host; as server, the local host.
					channel.SetServerName(sslClientMode ? (PacketUtil.HasNoText(sslServerName) ? GetRemoteHost() : sslServerName) : GetLocalHost());
					channel.SetEnableResumption(reuseSslSession);
					channel.SetIncludeChain(useInternal ? includeCertChainInternal : includeCertChain);
					channel.SetCipherSuites(sslAlgorithms);
					channel.SetEnableExtendedMasterSecret(enableRenegotiation);
					channel.SetOcspResponderUrl(serverCaCerts);
					socket.SetSecureChannel(channel);
					// With timeoutSeconds 0 or less the method returns right after attaching the
					// channel, and the result comes only through the handshake callbacks.
					if (timeoutSeconds > 0) {
						deadline = SystemClock.CurrentTimeMillis() + (timeoutSeconds * 1000);
						initialState = connectionState;
						goto L_1;
					L_0:
						WaitForTimeout((int) (deadline - SystemClock.CurrentTimeMillis()));
					L_1: ;
						// Waits until a handshake callback sets connectPhase 3 or the state moves
						// away from its starting value. Example: 20 seconds sets the deadline
						// 20000 ms ahead, and each wait asks for the milliseconds left.
						if (connectPhase != 3 && connectionState == initialState) {
							goto L_0;
						}

						// State 0 means the connection dropped during the handshake; the channel's
						// own error is thrown in preference to the generic one.
						if (connectionState == 0) {
							if (!useInternal) {
								platformStream = (PlatformSslStream) channel;
								if (((ConnectionBase) platformStream).GetLastError() != null) {
									throw ((ConnectionBase) platformStream).GetLastError();
								}
							} else {
								tlsConnection = (TlsConnection) channel;
								if (tlsConnection.LastError != null) {
									throw tlsConnection.LastError;
								}
							}

							throw new ErrorCodeException(32000, "Remote host disconnected during SSL negotiation.");
						}

						if (!useInternal) {
							// After the handshake, the negotiated ALPN value is stored in
							// negotiatedAlpn.
							negotiatedAlpn = ((PlatformSslStream) channel).GetNegotiatedAlpn();
						} else {
							negotiatedAlpn = ((TlsConnection) channel).GetAlpnProtocols();
						}
					}

					result = true;
					goto L_2;
				} finally {
					negotiating = false;
				}

			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}

		L_2: ;
			return result;
		}

		/// <summary>
		/// Turns sslProvider into Options bits and platform flags before a handshake. Provider 1
		/// needs platform security, and when every 12288 bit is enabled it also needs platform TLS
		/// 1.3 support unless unsupported versions are ignored.
		/// </summary>
		public void ConfigureSslProvider() {
			bool tls13Available;
			if (!ConnectionBase.UsePlatformSecurity && sslProvider == 1) {
				throw new ErrorCodeException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
			}

			tls13Available = false;
			if (sslProvider == 1 && (GetSslEnabledProtocols() & 12288) == 12288) {
				// The support check runs only while the shared cache is still -1.
				if (tls13Support < 0) {
					tls13Support = IsTls13Supported() ? 1 : 0;
				}

				if (tls13Support == 1) {
					tls13Available = true;
				} else {
					if (!ignoreUnsupportedTlsVersions) {
						throw new ErrorCodeException(202, "TLS1.3 is not supported on the current version of Windows.");
					}
				}
			}

			if (sslProvider == 0) {
				if ((Options & 8) == 0) {
				} else {
					Options &= ~8;
				}
			} else {
				if (sslProvider == 1) {
					base.SetUseInternalSecurityApi(false);
					// Clears Options bits 1 and 8, since -10 is the complement of 9.
					Options &= -10;
					if (tls13Available) {
						SetPlatformFlags(0);
					}
				} else {
					if (sslProvider == 2) {
						Options |= 8;
					}
				}
			}
		}

		/// <summary>
		/// True only with the platform API available, OS major version 10 or above, and build at
		/// least 20348 on server editions or 22000 on others. Example: version {10,0,22631} on a
		/// non-server edition gives true; {10,0,19045} gives false.
		/// </summary>
		public bool IsTls13Supported() {
			bool isServer;
			int[] version;
			bool result;
			if (!ConnectionBase.IsPlatformApiAvailable()) {
				result = false;
			} else {
				isServer = CryptoApi.IsServerEdition();
				version = CryptoApi.GetOsVersion();
				result = version[0] >= 10 && (isServer && version[2] >= 20348 || !isServer && !(version[2] < 22000));
			}

			return result;
		}

		/// <summary>
		/// Checks each ";"-separated cipher name against the list for the chosen API and throws 202
		/// on the first unknown one; "*" in any case skips the check.
		/// </summary>
		public static void ValidateCipherSuites(bool useInternal, string suites) {
			string[] names;
			int index;
			bool valid;
			uint cipherId;
			if (PacketUtil.SameIgnoreCase(suites.Trim(), "*")) {
				return;
			}

			names = PacketUtil.Split(suites, ";", true);
			index = 0;
			goto L_1;
		L_0: ;
			valid = true;
			if (useInternal) {
				valid = CipherSuite.Find(names[index], ConnectionBase.CipherConfig) > 0;
			} else {
				if (!ConnectionBase.IsPlatformApiAvailable()) {
					throw new ErrorCodeException(702, "Functionality not available on " + App.Cryptography.NtlmProviderBase.GetPlatformName() + ".");
				}

				cipherId = 0;
				valid = TryParseCipher(names[index].ToUpper(), ref cipherId);
			}

			if (!valid) {
				throw new ErrorCodeException(202, "Invalid SSLEnabledCipherSuites Value: " + names[index] + ".");
			}

			index++;
		L_1: ;
			if (index < names.Length) {
				goto L_0;
			}

		}

		/// <summary>
		/// Common end of every path that establishes the connection or tunnel, direct or through a
		/// proxy: clears the error, logs, and runs CompleteConnection.
		/// </summary>
		private void OnTunnelEstablished() {
			ClearLastError();
			if (NeedsFirewall()) {
				LogEvent("Firewall connection complete.", null);
			}

			LogEvent("Remote host connection complete.", null);
			CompleteConnection();
		}

		/// <summary>
		/// Runs the TLS step chosen by effectiveSslStartMode, then restores line settings, reports
		/// success and restores reading. Any exception reports a failed connect and closes the
		/// socket.
		/// </summary>
		private void CompleteConnection() {
			try {
				socket.SetReceiving(false);
				bool succeeded = true;
				// TLS wait in seconds: Timeout when a deadline is running, otherwise 20, and
				// connectionTimeout instead whenever that is positive. Example: no deadline and
				// connectionTimeout 0 gives 20.
				int timeoutSeconds = Deadline != 0 ? Timeout : 20;
				if (GetConnectionTimeout() <= 0) {
				} else {
					timeoutSeconds = GetConnectionTimeout();
				}

				int mode = effectiveSslStartMode;
				switch (mode) {
				case 3:
					break;
				case 1:
					succeeded = NegotiateSsl(timeoutSeconds);
					break;
				case 2:
					// Start mode 2 depends on connectPhase: 1 moves to 2 and goes back to reading
					// CRLF lines without completing; 2 negotiates TLS; 0 or any other value
					// completes without TLS.
					mode = connectPhase;
					switch (mode) {
					case 0:
						goto L_0;
					case 1:
						connectPhase = 2;
						socket.SetEol(ConnectionBase.CrLf);
						socket.SetReceiving(true);
						return;
					case 2:
						break;
					default:
						goto L_0;
					}

					succeeded = NegotiateSsl(timeoutSeconds);
					break;
				}

			L_0: ;
				// Success moves the state to 2 inside NotifyConnectResult, then wakes threads
				// waiting on SyncRoot.
				if (succeeded) {
					RestoreLineSettings();
					NotifyConnectResult(null);
					socket.SetReceiving(readEnabled);
					DictionaryUtil.PulseAll(((ConnectionBase) this).SyncRoot);
				}

			} catch (System.Exception ex) {
				SetLastError(ex);
				NotifyConnectResult(GetLastError());
				try {
					socket.ChangeConnection(false, false);
				} catch (ErrorCodeException ) {
				}
			}
		}

		/// <summary>
		/// Wakes waiters, then waits on SyncRoot in 20 ms steps until the router has run everything
		/// queued or an error is recorded.
		/// </summary>
		protected internal virtual void WaitForEvents() {
			DictionaryUtil.PulseAll(((ConnectionBase) this).SyncRoot);
			goto L_1;
		L_0: ;
			DictionaryUtil.Wait(((ConnectionBase) this).SyncRoot, 20);
		L_1: ;
			if (base.LastError == null && !eventRouter.IsDone()) {
				goto L_0;
			}

		}

		/// <summary>
		/// Appends data to frameBuffer and delivers it in pieces of frameSize bytes, keeping any
		/// remainder for the next call. Example: frameSize 4 with 10 bytes buffered gives two
		/// 4-byte frames and leaves 2 bytes. Frames go out with lineComplete false, and framing
		/// stays true while delivery runs.
		/// </summary>
		private void DeliverFrames(byte[] data, int offset, int length, bool lineComplete) {
			framing = true;
			try {
				byte[] frame;
				if (data == null || length <= 0) {
				} else {
					frameBuffer.AppendRange(data, offset, offset + length);
				}

				goto L_1;
			L_0: ;
				// With frameSize 0 or less when a pass starts, the whole buffer goes out as one
				// piece.
				if (frameSize <= 0) {
					data = frameBuffer.ToArray();
					frameBuffer.Clear();
					if (reduceMemoryAllocation) {
						bufferChunkSize = data.Length;
					}

					NotifyData(data, lineComplete);
				} else {
					frame = frameBuffer.Slice(0, frameSize);
					frameBuffer = frameBuffer.RemoveRange(0, frameSize);
					if (reduceMemoryAllocation) {
						bufferChunkSize = frame.Length;
					}

					NotifyData(frame, false);
				}

			L_1: ;
				// The loop needs a non-empty buffer holding at least frameSize bytes.
				if (frameBuffer.Length() >= frameSize && frameBuffer.Length() > 0) {
					goto L_0;
				}

			} finally {
				framing = false;
			}
		}

		/// <summary>
		/// Disconnects, ignoring ErrorCodeException, then releases resources, all under SyncRoot.
		/// </summary>
		public override void CloseInternal() {
			bool lockTaken = false;
			object syncRoot = default(object);
			try {
				System.Threading.Monitor.Enter(syncRoot = ((ConnectionBase) this).SyncRoot, ref lockTaken);
				try {
					ConnectCore(false, false);
				} catch (ErrorCodeException ) {
				}

				ReleaseResources();
			} finally {
				if (lockTaken) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public virtual void OnSslStartModeChanged() {
		}

		/// <summary>
		/// Off the event thread the message is queued and the caller waits until the router has run
		/// it; otherwise it goes straight to the sink.
		/// </summary>
		public virtual void LogInfo(string message) {
			if (EventThread != null && DictionaryUtil.CurrentThread() != EventThread) {
				eventRouter.QueueLog(message);
				WaitForEvents();
			} else {
				if (sink != null) {
					sink.LogInfo(message);
				}
			}
		}

		/// <summary>
		/// Decides whether to accept the server certificate, on the event thread (queued and waited
		/// for otherwise). accept[0] goes from false to true when acceptAnyServerCert is set or the
		/// received certificate matches the trusted or remote certificate, or either holds
		/// AnyCertificate. It never goes from true to false before the sink is asked, and the sink
		/// may change it.
		/// </summary>
		public virtual void ValidateServerCertificate(byte[] certData, string subject, string issuer, string status, bool[] accept) {
			bool onEventThread;
			if (EventThread != null) {
				onEventThread = DictionaryUtil.CurrentThread() == EventThread;
			} else {
				onEventThread = true;
			}

			Certificate trusted, received;
			byte[] encoded;
			if (!onEventThread) {
				eventRouter.QueueCertificate(certData, subject, issuer, status, accept);
				WaitForEvents();
			} else {
				trusted = GetTrustedServerCertificate();
				received = new Certificate(certData);
				if (acceptAnyServerCert) {
					accept[0] = true;
				} else {
					if (trusted != null) {
						encoded = trusted.GetEncoded();
						bool skipTrusted;
						// The trusted certificate is consulted only when the answer is still false
						// and its encoding is not empty.
						if (!accept[0]) {
							skipTrusted = encoded.Length <= 0;
						} else {
							skipTrusted = true;
						}

						if (!skipTrusted) {
							if (PacketUtil.BytesEqual(encoded, ProtocolConstants.AnyCertificate)) {
								accept[0] = true;
							} else {
								accept[0] = PacketUtil.CertificatesMatch(encoded, received.GetEncoded());
							}
						}
					}
				}

				bool skipRemote;
				// The remote certificate is consulted next, under the same rule.
				if (!accept[0]) {
					skipRemote = remoteCertificate == null;
				} else {
					skipRemote = true;
				}

				if (!skipRemote) {
					encoded = remoteCertificate.GetEncoded();
					if (encoded.Length > 0) {
						if (PacketUtil.BytesEqual(encoded, ProtocolConstants.AnyCertificate)) {
							accept[0] = true;
						} else {
							accept[0] = PacketUtil.CertificatesMatch(encoded, received.GetEncoded());
						}
					}
				}

				// Recorded so GetCurrentCertificate reports the last certificate seen, whatever
				// the decision.
				currentCertificate = received;
				if (sink != null) {
					sink.ValidateServerCertificate(certData, subject, issuer, status, accept);
				}
			}
		}

		/// <summary>
		/// Records the handshake outcome on the event thread (queued and waited for otherwise).
		/// Success stores the resumable session, disposing an older different one; failure stores
		/// the error and disconnects. connectPhase 3 is set last, which releases NegotiateSsl's
		/// wait.
		/// </summary>
		public virtual void OnSslHandshakeDone(ErrorCodeException error) {
			object newSession;
			if (EventThread != null && DictionaryUtil.CurrentThread() != EventThread) {
				eventRouter.QueueSslHandshakeDone(error);
				WaitForEvents();
			} else {
				if (error == null) {
					LogEvent("SSL handshake complete.", base.LastError);
					if (socket.GetSecureChannel() == null) {
					} else {
						newSession = socket.GetSecureChannel().GetResumableSession();
						// A new session that differs from the current one is kept in
						// previousSession after the older one there is disposed.
						if (newSession != null && !newSession.Equals(session)) {
							if (previousSession is System.IDisposable) {
								((System.IDisposable) previousSession).Dispose();
							}

							previousSession = newSession;
						}

						session = newSession;
					}
				} else {
					SetLastError(error);
					LogEvent("SSL connection broken.", base.LastError);
					try {
						ConnectCore(false, false);
					} catch (ErrorCodeException ) {
					}
				}

				// Reported only when connected or on failure, so a success during the connect
				// waits for CompleteConnection to report.
				if (connectionState == 2 || error != null) {
					NotifyConnectResult(error);
				}

				connectPhase = 3;
			}
		}

		internal void OnSslNegotiated(ErrorCodeException error, object state, object context) {
			if (error == null) {
				LogEvent("SSL handshake complete.", base.LastError);
			} else {
				SetLastError(error);
				LogEvent("SSL connection broken.", base.LastError);
			}

			FinishSslNegotiation(error, state, context, true);
		}

		/// <summary>
		/// On success, marks the handshake done on the socket and starts receiving; otherwise
		/// disconnects and ignores a close error. Then reports and sets connectPhase 3 as
		/// OnSslHandshakeDone does.
		/// </summary>
		internal void FinishSslNegotiation(ErrorCodeException error, object state, object context, bool notify) {
			ErrorCodeException closeError;
			if (base.LastError == null) {
				socket.SetHandshakeComplete(true);
				socket.BeginReceive();
			} else {
				try {
					ConnectCore(false, false);
				} catch (ErrorCodeException ex) {
					closeError = ex;
				}
			}

			if (connectionState == 2 || error != null) {
				NotifyConnectResult(error);
			}

			connectPhase = 3;
		}

		private void RaiseReadyToSend() {
			readyToSend = true;
			NotifyReadyToSend();
		}

		/// <summary>
		/// Marshals to the event thread only when syncStatusEvents is set; otherwise the status
		/// event is raised on the calling thread, with code 0 and "OK" when there is no error.
		/// </summary>
		public void LogEvent(string message, ErrorCodeException error) {
			if (syncStatusEvents && EventThread != null && DictionaryUtil.CurrentThread() != EventThread) {
				eventRouter.QueueStatus(message, error);
				WaitForEvents();
			} else {
				if (error == null) {
					NotifyConnectionStatus(message, 0, "OK", "");
				} else {
					NotifyConnectionStatus(message, error.GetErrorCode(), error.GetDescription(), "");
				}
			}
		}

		/// <summary>
		/// Sets the final connect state on the event thread (queued and waited for otherwise):
		/// state 2 on success and 0 on failure, mirrored into the firewall settings' connected flag
		/// before the listener is told.
		/// </summary>
		public void NotifyConnectResult(ErrorCodeException error) {
			if (EventThread != null && DictionaryUtil.CurrentThread() != EventThread) {
				eventRouter.QueueConnectResult(error);
				WaitForEvents();
			} else {
				connectionState = error == null ? 2 : 0;
				if (firewall != null) {
					firewall.SetConnected(connectionState == 2);
				}

				if (error == null) {
					NotifyConnected(0, "OK");
					// The ready event follows every successful connect, direct or tunnelled.
					// TryFinishConnect raises it again once a blocked send can go on.
					RaiseReadyToSend();
				} else {
					NotifyConnected(error.GetErrorCode(), error.GetDescription());
				}
			}
		}

		/// <summary>
		/// Resets state and connectPhase to 0, marks the proxy not connected, logs and tells the
		/// listener, on the event thread (queued and waited for otherwise).
		/// </summary>
		public void NotifyDisconnected(ErrorCodeException error) {
			if (EventThread != null && DictionaryUtil.CurrentThread() != EventThread) {
				eventRouter.QueueDisconnected(error);
				WaitForEvents();
			} else {
				connectPhase = 0;
				connectionState = 0;
				if (firewall != null) {
					firewall.SetConnected(false);
				}

				LogEvent("Remote host disconnected.", error);
				if (error == null) {
					NotifyDisconnectResult(0, "OK");
				} else {
					NotifyDisconnectResult(error.GetErrorCode(), error.GetDescription());
				}
			}
		}

		public virtual void NotifyConnected(int code, string description) {
			if (listener != null) {
				listener.OnConnected(code, description);
			}
		}

		public virtual void NotifyConnectionStatus(string message, int code, string description, string detail) {
			if (listener != null) {
				listener.OnConnectionStatus(message, code, description);
			}
		}

		public virtual void NotifyData(byte[] data, bool lineComplete) {
			if (listener != null) {
				listener.OnDataIn(data, lineComplete);
			}
		}

		public virtual void NotifyRawData(int direction, byte[] data) {
		}

		public override void OnError(int code, string description) {
			if (listener != null) {
				listener.OnError(code, description);
			}
		}

		public virtual void NotifyReadyToSend() {
			if (listener != null) {
				listener.OnReadyToSend();
			}
		}

		public virtual void NotifyDisconnectResult(int code, string description) {
			if (listener != null) {
				listener.OnDisconnected(code, description);
			}
		}

		public virtual void NotifyProgress(int level, string message, string category) {
		}

		/// <summary>
		/// Fills the two reply message tables and marks TLS 1.3 support as not yet checked.
		/// </summary>
		static ProxiedSocket() {
			string[] messages = new string[9];
			messages[0] = "";
			messages[1] = "General SOCKS server failure.";
			messages[2] = "Connection not allowed by ruleset.";
			messages[3] = "Network unreachable.";
			messages[4] = "Host unreachable.";
			messages[5] = "Connection refused.";
			messages[6] = "TTL expired.";
			messages[7] = "Command not supported.";
			messages[8] = "Address type not supported.";
			socks5Errors = messages;
			messages = new string[4];
			messages[0] = "";
			messages[1] = "Request rejected or failed.";
			messages[2] = "Request rejected because SOCKS server cannot connect to identd on the client.";
			messages[3] = "Request rejected because the client program and identd report different user-ids.";
			socks4Errors = messages;
			tls13Support = -1;
		}
	}
}
