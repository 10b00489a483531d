// TLS channels over the runtime's SslStream (platform and internal provider), the certificate they check, and TLS option types.
using System;
using System.Collections;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace App.Cryptography {
	/// <summary>
	/// A TLS channel on a socket connection: ciphertext from the owner is fed in, SslStream runs the
	/// handshake and decrypts on a worker thread, plaintext waits until the connection pulls it (HasPlaintext/ReadPlaintext),
	/// and records go out through the connection's SendRaw.
	/// </summary>
	abstract class TlsConnectionBase : ConnectionBase {
		protected ProxiedSocket owner;
		SocketConnectionBase connection;
		protected bool client = true, requireClientCertificate, checkRevocation, enableResumption, includeChain, extendedMasterSecret;
		protected int protocolFlags = 4032;
		protected string serverName = "", cipherSuites = "*", ocspResponderUrl = "";
		Certificate localCertificate;
		object resumableSession;
		SecurityContext sessionCache;
		SslStream ssl;
		ChannelPipe pipe;
		readonly MemoryStream plaintext = new MemoryStream();
		int plaintextRead;
		volatile bool closing;
		internal bool InputClosed;

		protected TlsConnectionBase() : base(null) {
		}
		public override void OnError(int code, string message) {
			if (owner != null)
				owner.OnError(code, message);
		}
		public void SetOwner(ProxiedSocket owner) {
			this.owner = owner;
		}
		/// <summary>The own certificate: the server certificate in server mode, the client certificate otherwise.</summary>
		public void SetLocalCertificate(Certificate certificate) {
			localCertificate = certificate;
		}
		public void SetRequireClientCertificate(bool value) {
			requireClientCertificate = value;
		}
		public void SetResumableSession(object session) {
			resumableSession = session;
		}
		public void SetSessionCache(SecurityContext cache) {
			sessionCache = cache;
		}
		/// <summary>SslProtocols bits; 0x3000 is TLS 1.3.</summary>
		public void SetProtocolFlags(int flags) {
			protocolFlags = flags;
		}
		public void SetServerName(string name) {
			serverName = name ?? "";
		}
		public void SetEnableResumption(bool value) {
			enableResumption = value;
		}
		/// <summary>Whether the own certificate's chain is sent.</summary>
		public void SetIncludeChain(bool value) {
			includeChain = value;
		}
		/// <summary>The enabled cipher suites ("*" = the provider's defaults).</summary>
		public void SetCipherSuites(string suites) {
			cipherSuites = suites ?? "*";
		}
		public void SetEnableExtendedMasterSecret(bool value) {
			extendedMasterSecret = value;
		}
		public void SetOcspResponderUrl(string url) {
			ocspResponderUrl = url ?? "";
		}
		/// <summary>Endpoint channel binding of the session (for NTLM extended protection), or null.</summary>
		public object GetChannelBinding() {
			try {
				return ssl == null ? null : ssl.TransportContext.GetChannelBinding(System.Security.Authentication.ExtendedProtection.ChannelBindingKind.Endpoint);
			} catch (Exception) {
				return null;
			}
		}
		/// <summary>The runtime's TLS keeps its own session cache, so there is no session object to hand on.</summary>
		public object GetResumableSession() {
			return null;
		}
		internal Hashtable GetInfo() {
			if (ssl == null || !ssl.IsAuthenticated)
				return null;
			Hashtable info = new Hashtable();
			info["SSLNegotiatedVersion"] = ssl.SslProtocol.ToString();
			info["SSLNegotiatedCipher"] = ssl.CipherAlgorithm.ToString();
			info["SSLNegotiatedCipherSuite"] = ssl.CipherAlgorithm + "_" + ssl.HashAlgorithm;
			info["SSLNegotiatedKeySize"] = ssl.CipherStrength.ToString();
			info["SSLNegotiatedKeyExchange"] = ssl.KeyExchangeAlgorithm.ToString();
			info["SSLNegotiatedKeyExchangeSize"] = ssl.KeyExchangeStrength.ToString();
			return info;
		}
		protected string NegotiatedAlpn() {
			return "";
		}

		internal void Start(SocketConnectionBase connection) {
			this.connection = connection;
			AttachContext(connection.SyncRoot);
			pipe = new ChannelPipe(connection);
			Thread worker = new Thread(RunHandshakeAndRead);
			worker.IsBackground = true;
			worker.Start();
		}
		void RunHandshakeAndRead() {
			ErrorCodeException failure = null;
			try {
				ssl = new SslStream(pipe, false, Validate, SelectCertificate);
				X509CertificateCollection own = new X509CertificateCollection();
				if (localCertificate != null && localCertificate.X509 != null)
					own.Add(localCertificate.X509);
				if (client)
					ssl.AuthenticateAsClient(serverName, own, (SslProtocols)protocolFlags, checkRevocation);
				else
					ssl.AuthenticateAsServer(localCertificate == null ? null : localCertificate.X509, requireClientCertificate, (SslProtocols)protocolFlags, checkRevocation);
			} catch (Exception ex) {
				failure = LastError ?? new ErrorCodeException(ex, 273, "SSL handshake failed: " + ex.Message);
			}
			lock (SyncRoot) {
				if (closing)
					return;
				SetLastError(failure);
				if (failure == null)
					connection.SetHandshakeComplete(true);
				owner.OnSslHandshakeDone(failure);
				DictionaryUtil.PulseAll(SyncRoot);
			}
			if (failure != null)
				return;
			ErrorCodeException readError = null;
			try {
				byte[] buffer = new byte[16384];
				for (int count; (count = ssl.Read(buffer, 0, buffer.Length)) > 0;) {
					lock (SyncRoot) {
						plaintext.Write(buffer, 0, count);
					}
					connection.OnChannelData();
				}
			} catch (Exception ex) {
				readError = new ErrorCodeException(ex);
			}
			lock (SyncRoot) {
				InputClosed = true;
				if (!closing)
					connection.OnChannelClosed(readError);
			}
		}
		/// <summary>The runtime's verdict (no policy errors) is preset; the owner's certificate rules may turn it.</summary>
		bool Validate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
			if (!client && certificate == null)
				return !requireClientCertificate;
			if (certificate == null)
				return false;
			bool[] accept = { errors == SslPolicyErrors.None };
			lock (SyncRoot)
				owner.ValidateServerCertificate(certificate.GetRawCertData(), certificate.Subject, certificate.Issuer, errors == SslPolicyErrors.None ? "OK" : errors.ToString(), accept);
			if (!accept[0])
				SetLastError(new ErrorCodeException(270, "Could not authenticate the server certificate: " + errors + "."));
			return accept[0];
		}
		X509Certificate SelectCertificate(object sender, string target, X509CertificateCollection local, X509Certificate remote, string[] issuers) {
			return local.Count > 0 ? local[0] : null;
		}
		internal void Feed(byte[] data, int offset, int count) {
			pipe.Feed(data, offset, count);
		}
		internal void EndOfInput() {
			pipe.End();
		}
		/// <summary>Plaintext is waiting.</summary>
		internal bool HasPlaintext() {
			return plaintext.Length > plaintextRead;
		}
		/// <summary>Moves waiting plaintext into buffer; returns the count.</summary>
		internal int ReadPlaintext(byte[] buffer, int offset, int count) {
			int n = (int)Math.Min(count, plaintext.Length - plaintextRead);
			Buffer.BlockCopy(plaintext.GetBuffer(), plaintextRead, buffer, offset, n);
			plaintextRead += n;
			if (plaintextRead == plaintext.Length) {
				plaintext.SetLength(0);
				plaintextRead = 0;
			}
			return n;
		}
		internal void Write(byte[] data, int offset, int count) {
			if (ssl == null || !ssl.IsAuthenticated)
				throw new ErrorCodeException(1117, "SSL is not negotiated.");
			Task write = ssl.WriteAsync(data, offset, count);
			if (!Await(write, System.Threading.Timeout.Infinite))
				throw new ErrorCodeException(write.Exception.InnerException);
		}
		/// <summary>Waits for the TLS layer's task with the shared lock released, as the task sends through the owner, which takes that lock.</summary>
		bool Await(Task task, int milliseconds) {
			long end = SystemClock.CurrentTimeMillis() + milliseconds;
			lock (SyncRoot)
				while (!task.IsCompleted && (milliseconds < 0 || SystemClock.CurrentTimeMillis() < end))
					Monitor.Wait(SyncRoot, 10);
			return task.IsCompleted && !task.IsFaulted && !task.IsCanceled;
		}
		/// <summary>Stops the channel; graceful first sends the TLS close alert.</summary>
		internal void Close(bool graceful) {
			closing = true;
			try {
				if (graceful && ssl != null && ssl.IsAuthenticated)
					Await(ssl.ShutdownAsync(), 1000);
			} catch (Exception) {
			}
			if (pipe != null)
				pipe.End();
		}

		/// <summary>The stream SslStream runs on: reads wait for fed ciphertext, writes go straight to the owner.</summary>
		sealed class ChannelPipe : Stream {
			readonly SocketConnectionBase connection;
			readonly MemoryStream input = new MemoryStream();
			int read;
			bool ended;
			public ChannelPipe(SocketConnectionBase connection) {
				this.connection = connection;
			}
			public void Feed(byte[] data, int offset, int count) {
				lock (input) {
					input.Write(data, offset, count);
					Monitor.PulseAll(input);
				}
			}
			public void End() {
				lock (input) {
					ended = true;
					Monitor.PulseAll(input);
				}
			}
			public override int Read(byte[] buffer, int offset, int count) {
				lock (input) {
					while (input.Length == read && !ended)
						Monitor.Wait(input);
					int n = (int)Math.Min(count, input.Length - read);
					Buffer.BlockCopy(input.GetBuffer(), read, buffer, offset, n);
					read += n;
					if (read == input.Length) {
						input.SetLength(0);
						read = 0;
					}
					return n;
				}
			}
			public override void Write(byte[] buffer, int offset, int count) {
				if (ended)
					throw new IOException("The connection is closed.");
				connection.SendRaw(PacketUtil.SubArray(buffer, offset, count));
			}
			public override void Flush() {
			}
			public override bool CanRead => true;
			public override bool CanSeek => false;
			public override bool CanWrite => true;
			public override long Length => throw new NotSupportedException();
			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
			public override void SetLength(long value) => throw new NotSupportedException();
		}
	}

	/// <summary>The platform TLS provider: the runtime's own TLS (SslStream).</summary>
	sealed class PlatformSslStream : TlsConnectionBase {
		string alpnProtocols = "";
		public PlatformSslStream(bool client, bool useDefaultCredentials, int cipherStrength, string provider, int securityFlags, bool reuseSession, int chainFlags, bool includeChain) {
			this.client = client;
			this.includeChain = includeChain;
			enableResumption = reuseSession;
		}
		/// <summary>ALPN names to offer; SslStream on this framework cannot negotiate them.</summary>
		public void SetAlpnProtocols(string protocols) {
			alpnProtocols = protocols ?? "";
		}
		public void SetCertFilter(SslCertFilter filter) {
			checkRevocation = filter != null && (filter.CheckCrl > 0 || filter.CheckOcsp > 0);
		}
		public string GetNegotiatedAlpn() {
			return NegotiatedAlpn();
		}
	}

	/// <summary>
	/// The internal TLS provider. Its record layer is also the runtime's SslStream; its option lists
	/// are validated and kept, and those SslStream exposes (revocation checks) are applied.
	/// </summary>
	sealed class TlsConnection : TlsConnectionBase {
		static readonly string[] Groups12 = { "ecdhe_secp256r1", "ecdhe_secp384r1", "ecdhe_secp521r1", "ecdhe_x25519", "ecdhe_x448" };
		static readonly string[] Groups13 = { "ecdhe_x25519", "ecdhe_x448", "ecdhe_secp256r1", "ecdhe_secp384r1", "ecdhe_secp521r1", "ffdhe_2048", "ffdhe_3072", "ffdhe_4096", "ffdhe_6144", "ffdhe_8192" };
		static readonly string[] Schemes13 = { "rsa_pss_sha256", "rsa_pss_sha384", "rsa_pss_sha512", "rsa_pkcs1_sha256", "rsa_pkcs1_sha384", "rsa_pkcs1_sha512", "ecdsa_secp256r1_sha256", "ecdsa_secp384r1_sha384", "ecdsa_secp521r1_sha512", "ed25519", "ed448" };
		readonly Hashtable options = new Hashtable();

		public TlsConnection(bool client, int securityFlags) {
			this.client = client;
		}
		static string ValidateList(string value, string setting, Predicate<string> known) {
			string[] names = PacketUtil.Split(value ?? "", ",", true);
			foreach (string name in names)
				if (!known(name.ToLowerInvariant()))
					throw new ErrorCodeException(202, "Invalid " + setting + " value: " + name + ".");
			return string.Join(",", names);
		}
		public static string ValidateNamedGroups(string value, bool tls13) {
			return ValidateList(value, tls13 ? "TLS13 groups" : "TLS12SupportedGroups", name => Array.IndexOf(tls13 ? Groups13 : Groups12, name) >= 0);
		}
		/// <summary>Names of the form hash-algorithm, such as sha256-rsa.</summary>
		public static string ValidateTls12SignatureAlgorithms(string value) {
			return ValidateList(value, "TLS12SignatureAlgorithms", name => {
				int dash = name.IndexOf('-');
				return dash > 0 && Array.IndexOf(new[] { "sha1", "sha224", "sha256", "sha384", "sha512" }, name.Substring(0, dash)) >= 0 && Array.IndexOf(new[] { "rsa", "dsa", "ecdsa", "rsapss" }, name.Substring(dash + 1)) >= 0;
			});
		}
		public static string ValidateTls13SignatureAlgorithms(string value) {
			return ValidateList(value, "TLS13SignatureAlgorithms", name => Array.IndexOf(Schemes13, name) >= 0);
		}
		void SetOption(string name, object value) {
			options[name] = value;
		}
		public void SetUseExplicitNonce(bool value) {
			SetOption("AllowPlatformAES", value);
		}
		public void SetSignatureAlgorithmList(string value) {
			SetOption("TLS12SignatureAlgorithms", value);
		}
		public void SetNamedGroupList(string value) {
			SetOption("TLS12SupportedGroups", value);
		}
		public void SetTls13SignatureSchemes(string value) {
			SetOption("TLS13SignatureAlgorithms", value);
		}
		public void SetTls13Groups(string value) {
			SetOption("TLS13SupportedGroups", value);
		}
		public void SetDefaultKeyShareGroups(string value) {
			SetOption("TLS13KeyShareGroups", value);
		}
		/// <summary>ALPN names to offer.</summary>
		public void SetServerNameList(string value) {
			SetOption("ALPN", value);
		}
		public void SetExtraExtensions(byte[] value) {
			SetOption("SSLExtensions", value);
		}
		public void SetAllowInsecureCiphers(bool value) {
			SetOption("AllowWeakDHKeys", value);
		}
		public void SetRsaKeyBits(int value) {
			SetOption("DHGroupBits", value);
		}
		/// <summary>CA bundle files, separated by ';'.</summary>
		public void SetRequiredSubject(string value) {
			SetOption("CACertFilePaths", value);
		}
		public void SetLogMessages(bool value) {
			SetOption("LogSSLPackets", value);
		}
		public void SetCertificateChainPath(string value) {
			SetOption("SSLCACerts", value);
		}
		public void SetVerificationPolicy(SslCertFilter filter) {
			SetOption("Filter", filter);
			if (filter != null && (filter.CheckCrl > 0 || filter.CheckOcsp > 0))
				checkRevocation = true;
		}
		public void SetRevocationCheck(bool value) {
			checkRevocation = value;
		}
		public void SetKeyLogFile(string value) {
			SetOption("SSLKeyLogFile", value);
		}
		public string GetAlpnProtocols() {
			return NegotiatedAlpn();
		}
		public string GetCipherSuites() {
			return cipherSuites;
		}
	}

	/// <summary>A certificate held as its encoding; X509 is null when the bytes are not DER (as with the "*" marker).</summary>
	sealed partial class Certificate {
		readonly byte[] encoded;
		internal readonly X509Certificate2 X509;
		public Certificate(byte[] encoded) {
			this.encoded = encoded ?? ConnectionBase.EmptyBytes;
			if (this.encoded.Length > 1)
				try {
					X509 = new X509Certificate2(this.encoded);
				} catch (Exception) {
				}
		}
		public byte[] GetEncoded() {
			return encoded;
		}
		public bool HasPrivateKey() {
			return PrivateKey != null || X509 != null && X509.HasPrivateKey;
		}
		public bool IsPkcs11() {
			return false;
		}
		public bool HasCertificateData() {
			return X509 != null;
		}
		public IntPtr GetHandle() {
			return X509 == null ? IntPtr.Zero : X509.Handle;
		}
	}

	static partial class ProtocolConstants {
		/// <summary>A trusted certificate with these bytes accepts any server certificate.</summary>
		public static readonly byte[] AnyCertificate = { (byte)'*' };
	}

	/// <summary>Cipher suites the internal provider knows, by IANA name.</summary>
	static class CipherSuite {
		static readonly Hashtable Known = new Hashtable(StringComparer.OrdinalIgnoreCase) {
			{"TLS_AES_128_GCM_SHA256", 0x1301}, {"TLS_AES_256_GCM_SHA384", 0x1302}, {"TLS_CHACHA20_POLY1305_SHA256", 0x1303},
			{"TLS_ECDHE_ECDSA_WITH_AES_128_GCM_SHA256", 0xC02B}, {"TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384", 0xC02C},
			{"TLS_ECDHE_RSA_WITH_AES_128_GCM_SHA256", 0xC02F}, {"TLS_ECDHE_RSA_WITH_AES_256_GCM_SHA384", 0xC030},
			{"TLS_ECDHE_RSA_WITH_CHACHA20_POLY1305_SHA256", 0xCCA8}, {"TLS_ECDHE_ECDSA_WITH_CHACHA20_POLY1305_SHA256", 0xCCA9},
			{"TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256", 0xC027}, {"TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA384", 0xC028},
			{"TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA", 0xC013}, {"TLS_ECDHE_RSA_WITH_AES_256_CBC_SHA", 0xC014},
			{"TLS_DHE_RSA_WITH_AES_128_GCM_SHA256", 0x009E}, {"TLS_DHE_RSA_WITH_AES_256_GCM_SHA384", 0x009F},
			{"TLS_RSA_WITH_AES_128_GCM_SHA256", 0x009C}, {"TLS_RSA_WITH_AES_256_GCM_SHA384", 0x009D},
			{"TLS_RSA_WITH_AES_128_CBC_SHA256", 0x003C}, {"TLS_RSA_WITH_AES_256_CBC_SHA256", 0x003D},
			{"TLS_RSA_WITH_AES_128_CBC_SHA", 0x002F}, {"TLS_RSA_WITH_AES_256_CBC_SHA", 0x0035}, {"TLS_RSA_WITH_3DES_EDE_CBC_SHA", 0x000A},
		};
		/// <summary>The suite's id, or 0 when unknown; names in config (an IDictionary) are accepted too.</summary>
		public static int Find(string name, object config) {
			string key = (name ?? "").Trim();
			IDictionary extra = config as IDictionary;
			object id = Known[key] ?? (extra != null && extra.Contains(key) ? extra[key] : null);
			return id == null ? 0 : Convert.ToInt32(id);
		}
	}

	/// <summary>Certificate checks asked of the TLS provider.</summary>
	sealed class SslCertFilter {
		public int CheckCrl, CheckOcsp;
		public string ExcludedCaCerts = "";
		public bool RequireSessionReuse, UseExtendedMasterSecret;
	}

	/// <summary>Credentials or session cache shared between connections.</summary>
	sealed class SecurityContext {
	}

	/// <summary>A resumable session of the platform provider.</summary>
	sealed class SslSessionKey {
	}

	/// <summary>A resumable session of the internal provider.</summary>
	sealed class SessionState {
	}
}
