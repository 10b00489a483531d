// HttpFetcher: fetches an HTTP or HTTPS request's content through the project's HTTP client, with the connection's auth, proxy, firewall and SSL settings.
using System;
using System.IO;
using App.Cryptography;

namespace rro230o {
	static class HttpFetcher {
		/// <summary>
		/// An entry's position is the auth scheme number given to the HTTP client; Scheme never
		/// returns index 2, the empty entry.
		/// </summary>
		private static readonly string[] schemes = { "BASIC", "DIGEST", "", "NONE", "NTLM", "NEGOTIATE" };

		/// <summary>GETs the request's URI, hands each response header to the handler and returns the body.</summary>
		public static Stream Fetch(AttributeItem request, TransferHandler handler) {
			HttpRequester http = new HttpRequester(null, new object());
			try {
				int value;
				// A missing or non-integer Timeout becomes 60.
				http.OnBytesSent(int.TryParse(request.Get("Timeout"), out value) ? value : 60);
				http.SetAuthScheme(Scheme(request.Get("AuthScheme")));
				http.SetUser(request.Get("User"));
				http.SetPassword(request.Get("Password"));
				if (!EngineUtil.IsEmpty(request.Get("AuthToken"))) http.SetAuthorizationValue("Bearer " + request.Get("AuthToken"));
				http.SetUserAgent(request.Get("UserAgent"));
				// FirewallType defaults to NONE and is upper-cased, so "socks5" matches below.
				string proxy = request.Get("ProxyServer"), firewallType = (request.Get("FirewallType") ?? "NONE").ToUpperInvariant();
				if (!EngineUtil.IsEmpty(proxy))
					http.SetHttpProxy(proxy, int.TryParse(request.Get("ProxyPort"), out value) ? value : 80, Scheme(request.Get("ProxyAuthScheme") ?? "BASIC"),
						request.Get("ProxyUser"), request.Get("ProxyPassword"), EngineUtil.EqualsIgnoreCase(request.Get("ProxySSLType"), "TUNNEL"));
				http.SetProxyExceptions(request.Get("ProxyExceptions") ?? "");
				FirewallSettings firewall = new FirewallSettings();
				// The array index is the firewall type: NONE 0, TUNNEL 1, SOCKS4 2, SOCKS5 3; any
				// other name throws before the request is sent.
				int type = Array.IndexOf(new[] { "NONE", "TUNNEL", "SOCKS4", "SOCKS5" }, firewallType);
				if (type < 0) throw new TransferException("Unknown Firewall Type: " + firewallType);
				firewall.SetFirewallType(type);
				firewall.SetHost(request.Get("FirewallServer"));
				firewall.SetPort(int.TryParse(request.Get("FirewallPort"), out value) ? value : 0);
				firewall.SetUser(request.Get("FirewallUser"));
				firewall.SetPassword(request.Get("FirewallPassword"));
				// Auto-detection is turned on only when there is no firewall type, no proxy
				// server, and ProxyAutoDetect reads as true.
				firewall.SetAutoDetect(type == 0 && EngineUtil.IsEmpty(proxy) && EngineUtil.ParseBool(request.Get("ProxyAutoDetect"), false));
				http.SetFirewallSettings(firewall);
				string cert = request.Get("SSLServerCert");
				// A cert of "*" becomes ProtocolConstants.AnyCertificate, a path to an existing
				// file is read as its bytes, and any other text goes through PacketUtil.ToBytes.
				if (!EngineUtil.IsEmpty(cert))
					http.SetTrustedServerCertificate(new Certificate(cert.Trim() == "*" ? ProtocolConstants.AnyCertificate : File.Exists(cert) ? File.ReadAllBytes(cert) : PacketUtil.ToBytes(cert)));
				http.SetUrl(request.Get("URI"));
				http.ExecuteAction(1);
				if (handler != null)
					foreach (var header in http.ResponseHeaders) handler.OnHeader(header.Key, header.Value);
				// The body bytes are wrapped in a MemoryStream, so the returned stream is still
				// readable after the finally block disposes the client.
				return new MemoryStream(http.GetResponseBytes());
			} finally {
				http.Dispose();
			}
		}

		/// <summary>The HTTP client's number of an auth scheme name; unknown names mean none.</summary>
		private static int Scheme(string name) {
			int scheme = Array.IndexOf(schemes, (name ?? "").Trim().ToUpperInvariant());
			// Example: " digest " trims and upper-cases to index 1, while null, "", "NONE" and an
			// unknown "kerberos" all give 3.
			return scheme < 0 || scheme == 2 ? 3 : scheme;
		}
	}
}
