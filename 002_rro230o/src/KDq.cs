// KDq: fetches an HTTP or HTTPS request's content through the project's HTTP client, with the connection's auth, proxy, firewall and SSL settings.
using System;
using System.IO;
using App.Cryptography;

namespace rro230o {
	static class KDq {
		private static readonly string[] schemes = { "BASIC", "DIGEST", "", "NONE", "NTLM", "NEGOTIATE" };

		/// <summary>GETs the request's URI, hands each response header to the handler and returns the body.</summary>
		public static Stream A(pWg request, KDV handler) {
			HttpRequester http = new HttpRequester(null, new object());
			try {
				int value;
				http.OnBytesSent(int.TryParse(request.Ua("Timeout"), out value) ? value : 60);
				http.SetAuthScheme(Scheme(request.Ua("AuthScheme")));
				http.SetProxyUser(request.Ua("User"));
				http.SetProxyPassword(request.Ua("Password"));
				if (!YW.Lv(request.Ua("AuthToken"))) http.SetAuthorizationValue("Bearer " + request.Ua("AuthToken"));
				http.SetUserAgent(request.Ua("UserAgent"));
				string proxy = request.Ua("ProxyServer"), firewallType = (request.Ua("FirewallType") ?? "NONE").ToUpperInvariant();
				if (!YW.Lv(proxy))
					http.SetHttpProxy(proxy, int.TryParse(request.Ua("ProxyPort"), out value) ? value : 80, Scheme(request.Ua("ProxyAuthScheme") ?? "BASIC"),
						request.Ua("ProxyUser"), request.Ua("ProxyPassword"), YW.sy(request.Ua("ProxySSLType"), "TUNNEL"));
				http.SetProxyExceptions(request.Ua("ProxyExceptions") ?? "");
				FirewallSettings firewall = new FirewallSettings();
				int type = Array.IndexOf(new[] { "NONE", "TUNNEL", "SOCKS4", "SOCKS5" }, firewallType);
				if (type < 0) throw new US("Unknown Firewall Type: " + firewallType);
				firewall.SetFirewallType(type);
				firewall.SetHost(request.Ua("FirewallServer"));
				firewall.SetPort(int.TryParse(request.Ua("FirewallPort"), out value) ? value : 0);
				firewall.SetUser(request.Ua("FirewallUser"));
				firewall.SetPassword(request.Ua("FirewallPassword"));
				firewall.SetAutoDetect(type == 0 && YW.Lv(proxy) && YW.sh(request.Ua("ProxyAutoDetect"), false));
				http.SetFirewallSettings(firewall);
				string cert = request.Ua("SSLServerCert");
				if (!YW.Lv(cert))
					http.SetLocalCertificate(new Certificate(cert.Trim() == "*" ? ProtocolConstants.AnyCertificate : File.Exists(cert) ? File.ReadAllBytes(cert) : PacketUtil.ToBytes(cert)));
				http.SendRequest(request.Ua("URI"));
				http.ExecuteAction(1);
				if (handler != null)
					foreach (var header in http.ResponseHeaders) handler.F(header.Key, header.Value);
				return new MemoryStream(http.GetResponseBytes());
			} finally {
				http.Dispose();
			}
		}

		/// <summary>The HTTP client's number of an auth scheme name; unknown names mean none.</summary>
		private static int Scheme(string name) {
			int scheme = Array.IndexOf(schemes, (name ?? "").Trim().ToUpperInvariant());
			return scheme < 0 || scheme == 2 ? 3 : scheme;
		}
	}
}
