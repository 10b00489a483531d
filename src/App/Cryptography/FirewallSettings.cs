// Proxy (firewall) settings of a connection, the Digest proxy authenticator, and the system proxy and bypass-list checks.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Cryptography {
	/// <summary>Type 0 none, 1 HTTP CONNECT, 2 SOCKS4, 3 SOCKS5, 4 CONNECT with NTLM, 5 with Negotiate, 8 with Digest, 10 SOCKS4a.</summary>
	sealed class FirewallSettings : ICloneable {
		int firewallType, port;
		string host = "", user = "", password = "", authorization = "", userAgent = "", requestUri = "";
		bool autoDetect, enabled = true, connected;

		public object Clone() {
			return MemberwiseClone();
		}
		public int GetFirewallType() {
			return firewallType;
		}
		public void SetFirewallType(int value) {
			firewallType = value;
		}
		public string GetHost() {
			return host;
		}
		public void SetHost(string value) {
			host = value ?? "";
		}
		public int GetPort() {
			return port;
		}
		public void SetPort(int value) {
			port = value;
		}
		public string GetUser() {
			return user;
		}
		public void SetUser(string value) {
			user = value ?? "";
		}
		public string GetPassword() {
			return password;
		}
		public void SetPassword(string value) {
			password = value ?? "";
		}
		/// <summary>The Basic credentials: the value set, else base64 of "user:password" when a user is set.</summary>
		public string GetAuthorization() {
			if (authorization.Length > 0 || user.Length == 0)
				return authorization;
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
		}
		public void SetAuthorization(string value) {
			authorization = value ?? "";
		}
		public bool GetAutoDetect() {
			return autoDetect;
		}
		public void SetAutoDetect(bool value) {
			autoDetect = value;
		}
		public string GetUserAgent() {
			return userAgent;
		}
		public void SetUserAgent(string value) {
			userAgent = value ?? "";
		}
		/// <summary>The URI that Digest signs for CONNECT: the one set, else the proxy's host:port.</summary>
		public string GetRequestUri() {
			return requestUri.Length > 0 ? requestUri : host + ":" + port;
		}
		public void SetRequestUri(string value) {
			requestUri = value ?? "";
		}
		/// <summary>A proxy host was given, so system detection is not needed.</summary>
		public bool HasExplicitSettings() {
			return host.Length > 0;
		}
		/// <summary>False for this connect when the host is on the proxy exception list.</summary>
		public bool IsEnabled() {
			return enabled;
		}
		public void SetEnabled(bool value) {
			enabled = value;
		}
		public void SetConnected(bool value) {
			connected = value;
		}
		/// <summary>A connection runs through this proxy.</summary>
		public bool IsActive() {
			return connected && firewallType != 0 && enabled;
		}
	}

	/// <summary>HTTP Digest authentication (RFC 2617, MD5 and MD5-sess, qop auth and auth-int) for a proxy challenge.</summary>
	sealed class DigestAuthenticator {
		string realm, nonce, opaque, algorithm, qop, user, password, header;
		int nonceCount;

		public void Reset() {
			realm = nonce = opaque = algorithm = qop = header = null;
			nonceCount = 0;
		}
		/// <summary>Reads realm, nonce, opaque, algorithm and qop from a "Digest ..." challenge.</summary>
		public void ParseChallenge(string challenge) {
			Reset();
			foreach (Match pair in Regex.Matches(challenge, "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]*))")) {
				string value = pair.Groups[2].Success ? pair.Groups[2].Value : pair.Groups[3].Value;
				switch (pair.Groups[1].Value.ToLowerInvariant()) {
				case "realm": realm = value; break;
				case "nonce": nonce = value; break;
				case "opaque": opaque = value; break;
				case "algorithm": algorithm = value; break;
				case "qop": qop = value; break;
				}
			}
		}
		public void SetCredentials(string user, string password) {
			this.user = user ?? "";
			this.password = password ?? "";
		}
		public void ComputeResponse(string method, string uri, byte[] body) {
			if (nonce == null)
				throw new ErrorCodeException(118, "No Digest challenge received.");
			string chosenQop = null;
			if (qop != null)
				foreach (string option in qop.Split(','))
					if (option.Trim() == "auth" || option.Trim() == "auth-int" && chosenQop == null)
						chosenQop = option.Trim();
			string cnonce = Guid.NewGuid().ToString("N").Substring(0, 16), nc = (++nonceCount).ToString("x8");
			string ha1 = Md5(user + ":" + realm + ":" + password);
			if ("MD5-sess".Equals(algorithm, StringComparison.OrdinalIgnoreCase))
				ha1 = Md5(ha1 + ":" + nonce + ":" + cnonce);
			string ha2 = Md5(method + ":" + uri + (chosenQop == "auth-int" ? ":" + Md5(body ?? ConnectionBase.EmptyBytes) : ""));
			string response = Md5(chosenQop == null ? ha1 + ":" + nonce + ":" + ha2 : ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + chosenQop + ":" + ha2);
			StringBuilder text = new StringBuilder("Digest username=\"").Append(user).Append("\", realm=\"").Append(realm).Append("\", nonce=\"").Append(nonce).Append("\", uri=\"").Append(uri).Append("\", response=\"").Append(response).Append('"');
			if (algorithm != null)
				text.Append(", algorithm=").Append(algorithm);
			if (chosenQop != null)
				text.Append(", qop=").Append(chosenQop).Append(", nc=").Append(nc).Append(", cnonce=\"").Append(cnonce).Append('"');
			if (opaque != null)
				text.Append(", opaque=\"").Append(opaque).Append('"');
			header = text.ToString();
		}
		public string GetAuthorizationHeader() {
			return header ?? "";
		}
		static string Md5(string text) {
			return Md5(Encoding.UTF8.GetBytes(text));
		}
		static string Md5(byte[] data) {
			using (MD5 md5 = MD5.Create())
				return PacketUtil.ToHex(md5.ComputeHash(data));
		}
	}

	/// <summary>System proxy and bypass lists, from the https_proxy, all_proxy and no_proxy environment variables.</summary>
	static class ProxyChecker {
		static string Variable(string name) {
			return Environment.GetEnvironmentVariable(name) ?? Environment.GetEnvironmentVariable(name.ToUpperInvariant()) ?? "";
		}
		/// <summary>The system proxies in "https=host:port;socks=host:port" form.</summary>
		public static string GetSystemProxySettings(bool raiseErrors) {
			StringBuilder settings = new StringBuilder();
			try {
				AddProxy(settings, "https", Variable("https_proxy"));
				string all = Variable("all_proxy");
				if (all.StartsWith("socks", StringComparison.OrdinalIgnoreCase))
					AddProxy(settings, "socks", all);
				else if (!settings.ToString().StartsWith("https=", StringComparison.Ordinal))
					AddProxy(settings, "https", all);
			} catch (UriFormatException ex) {
				if (raiseErrors)
					throw new ErrorCodeException(ex, 118, "Invalid system proxy setting: " + ex.Message);
			}
			return settings.ToString();
		}
		static void AddProxy(StringBuilder settings, string kind, string value) {
			if (value.Length == 0)
				return;
			Uri uri = new Uri(value.Contains("://") ? value : "http://" + value);
			if (settings.Length > 0)
				settings.Append(';');
			settings.Append(kind).Append('=').Append(uri.Host).Append(':').Append(uri.Port);
		}
		public static bool HasSystemProxy(bool raiseErrors) {
			return GetSystemProxySettings(raiseErrors).Length > 0;
		}
		/// <summary>The host is on the system bypass list (no_proxy).</summary>
		public static bool IsBypassed(string host, int port, string scheme) {
			return IsBypassed(Variable("no_proxy"), host, port, scheme);
		}
		/// <summary>
		/// The host is on the list (separated by ';' or ','). Entries: a host or address, "*" wildcards,
		/// a leading "." for a domain and its hosts, an optional ":port", and "&lt;local&gt;" for names without a dot.
		/// </summary>
		public static bool IsBypassed(string list, string host, int port, string scheme) {
			if (PacketUtil.HasNoText(list) || PacketUtil.HasNoText(host))
				return false;
			foreach (string item in list.Split(';', ','))
				if (Matches(item.Trim(), host, port))
					return true;
			return false;
		}
		static bool Matches(string entry, string host, int port) {
			if (entry.Length == 0)
				return false;
			if (entry.Equals("<local>", StringComparison.OrdinalIgnoreCase))
				return host.IndexOf('.') < 0 && host.IndexOf(':') < 0;
			int colon = entry.LastIndexOf(':');
			if (colon > 0 && entry.IndexOf(':') == colon && int.TryParse(entry.Substring(colon + 1), out int entryPort)) {
				if (entryPort != port)
					return false;
				entry = entry.Substring(0, colon);
			}
			if (entry.StartsWith(".", StringComparison.Ordinal))
				entry = "*" + entry;
			string pattern = "^" + Regex.Escape(entry).Replace("\\*", ".*") + "$";
			return Regex.IsMatch(host, pattern, RegexOptions.IgnoreCase) || entry.StartsWith("*.", StringComparison.Ordinal) && host.Equals(entry.Substring(2), StringComparison.OrdinalIgnoreCase);
		}
	}
}
