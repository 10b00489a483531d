// HTTP/1.1 client on ProxiedSocket: GET and POST with Basic, Digest, NTLM or token auth, redirects, HTTPS, HTTP proxies and firewalls;
// its events (status, headers, cookies, transfer, redirect, log) are virtual hooks a subclass overrides.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App.Cryptography {
	/// <summary>Auth schemes (SetAuthScheme and the proxy's): 0 Basic, 1 Digest, 3 none, 4 NTLM, 5 Negotiate.</summary>
	partial class HttpRequester : ProxiedSocket {
		const int MaxRedirects = 5;
		string url = "", contentType = "", authorization = "", user = "", password = "", userAgent = "";
		string proxyHost = "", proxyUser = "", proxyPassword = "";
		int authScheme = 3, proxyPort, proxyAuthScheme = 3, statusCode;
		bool proxyTunnel;
		byte[] postData = EmptyBytes, response = EmptyBytes;
		FirewallSettings userFirewall;
		string connectedTo;
		readonly DigestAuthenticator digest = new DigestAuthenticator();
		byte[] inbox = new byte[16384];
		int head, tail;
		long expected = -1;
		bool transferStarted;
		/// <summary>The headers of the last response, as name and value.</summary>
		internal readonly List<KeyValuePair<string, string>> ResponseHeaders = new List<KeyValuePair<string, string>>();

		public HttpRequester(object owner, object context) : base(owner, context) {
			SetMaxLineLength(65536);
		}

		/// <summary>Sets the URL the next action requests.</summary>
		public void SetUrl(string value) {
			url = value ?? "";
		}
		public void SetPostData(byte[] value) {
			postData = value ?? EmptyBytes;
		}
		public void SetContentType(string value) {
			contentType = value ?? "";
		}
		public byte[] GetResponseBytes() {
			return response;
		}
		public int GetStatusCode() {
			return statusCode;
		}
		public void SetAuthScheme(int value) {
			authScheme = value;
		}
		/// <summary>The server's user (the callers' name for it: it is not the proxy's).</summary>
		public void SetUser(string value) {
			user = value ?? "";
		}
		/// <summary>The server's password (the callers' name for it: it is not the proxy's).</summary>
		public void SetPassword(string value) {
			password = value ?? "";
		}
		/// <summary>An Authorization header value sent as is (such as "Bearer token"); it replaces the scheme's.</summary>
		public void SetAuthorizationValue(string value) {
			authorization = value ?? "";
		}
		public string GetAuthorizationValue() {
			return authorization;
		}
		public void SetUserAgent(string value) {
			userAgent = value ?? "";
		}
		/// <summary>An HTTP proxy: plain HTTP goes to it with absolute URIs, HTTPS (and all with tunnel) through CONNECT.</summary>
		public void SetHttpProxy(string host, int port, int scheme, string proxyUser, string proxyPassword, bool tunnel) {
			proxyHost = host ?? "";
			proxyPort = port;
			proxyAuthScheme = scheme;
			this.proxyUser = proxyUser ?? "";
			this.proxyPassword = proxyPassword ?? "";
			proxyTunnel = tunnel;
		}
		/// <summary>The firewall every connection goes through; it is applied at each connect.</summary>
		public override void SetFirewallSettings(FirewallSettings value) {
			userFirewall = value;
		}

		/// <summary>1 GET, 2 POST the URL; 4 resets the request and response.</summary>
		public void ExecuteAction(int action) {
			if (action == 4) {
				url = contentType = "";
				postData = response = EmptyBytes;
				statusCode = 0;
				ResponseHeaders.Clear();
				return;
			}
			if (action != 1 && action != 2)
				throw new ErrorCodeException(100, "Unknown action: " + action + ".");
			try {
				Execute(action == 2 ? "POST" : "GET");
			} finally {
				StopTimer();
				if (IsConnected())
					ConnectInternal(false);
				connectedTo = null;
			}
		}

		void Execute(string method) {
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "http" && uri.Scheme != "https")
				throw new ErrorCodeException(151, "Invalid URL: " + url);
			string auth = authorization.Length > 0 ? authorization : authScheme == 0 && user.Length > 0 ? Basic(user, password) : "";
			string proxyAuth = "";
			for (int hops = 0, tries = 0; ;) {
				bool absolute = Connect(uri);
				if (proxyAuth.Length == 0 && absolute && proxyAuthScheme == 0 && proxyUser.Length > 0)
					proxyAuth = Basic(proxyUser, proxyPassword);
				string target = absolute ? uri.GetLeftPart(UriPartial.Query) : uri.PathAndQuery;
				byte[] body = method == "POST" ? postData : EmptyBytes;
				StringBuilder request = new StringBuilder(method).Append(' ').Append(target).Append(" HTTP/1.1\r\nHost: ").Append(uri.Authority).Append("\r\n");
				if (userAgent.Length > 0)
					request.Append("User-Agent: ").Append(userAgent).Append("\r\n");
				if (auth.Length > 0)
					request.Append("Authorization: ").Append(auth).Append("\r\n");
				if (proxyAuth.Length > 0)
					request.Append("Proxy-Authorization: ").Append(proxyAuth).Append("\r\n");
				if (method == "POST")
					request.Append("Content-Type: ").Append(contentType.Length > 0 ? contentType : "application/x-www-form-urlencoded").Append("\r\nContent-Length: ").Append(body.Length).Append("\r\n");
				request.Append("\r\n");
				SendNonEmpty(PacketUtil.ToBytes(request.ToString()));
				if (body.Length > 0) {
					RaiseStartTransfer(0);
					SendNonEmpty(body);
					RaiseTransfer(0, body.Length, 100, body);
					RaiseEndTransfer(0);
				}
				ReadResponse(method);
				if (statusCode == 401 && authorization.Length == 0 && tries++ < 3 && Challenge("WWW-Authenticate", authScheme, user, password, method, target, body, uri, ref auth))
					continue;
				if (statusCode == 407 && absolute && tries++ < 3 && Challenge("Proxy-Authenticate", proxyAuthScheme, proxyUser, proxyPassword, method, target, body, uri, ref proxyAuth))
					continue;
				string location = Header("Location");
				bool[] follow = { true };
				if (statusCode / 100 == 3 && statusCode != 304 && location != null)
					RaiseRedirect(location, follow);
				if (statusCode / 100 == 3 && statusCode != 304 && location != null && follow[0] && hops++ < MaxRedirects) {
					uri = new Uri(uri, location);
					if (statusCode == 303 || statusCode <= 302 && method == "POST")
						method = "GET";
					tries = 0;
					continue;
				}
				break;
			}
			if (statusCode / 100 != 2)
				throw new ErrorCodeException(statusCode, "HTTP error " + statusCode + " from " + uri.GetLeftPart(UriPartial.Query) + (response.Length > 0 ? ": " + PacketUtil.Utf8String(response).Trim() : "."));
		}

		static string Basic(string name, string secret) {
			return "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + secret));
		}

		/// <summary>Answers a Digest, NTLM or Negotiate challenge of the scheme asked for; false when there is none to answer.</summary>
		bool Challenge(string header, int scheme, string name, string secret, string method, string target, byte[] body, Uri uri, ref string auth) {
			string wanted = scheme == 1 ? "Digest" : scheme == 4 ? "NTLM" : scheme == 5 ? "Negotiate" : null;
			if (wanted == null || name.Length == 0)
				return false;
			foreach (KeyValuePair<string, string> pair in ResponseHeaders) {
				if (!PacketUtil.SameIgnoreCase(pair.Key, header) || !pair.Value.StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
					continue;
				string token = pair.Value.Substring(wanted.Length).Trim();
				if (scheme == 1) {
					if (auth.StartsWith(wanted, StringComparison.Ordinal) && token.IndexOf("stale=true", StringComparison.OrdinalIgnoreCase) < 0)
						return false;
					digest.ParseChallenge(token);
					digest.SetCredentials(name, secret);
					digest.ComputeResponse(method, target, body);
					auth = digest.GetAuthorizationHeader();
					return true;
				}
				if (token.Length == 0 && auth.Length > 0)
					return false;
				auth = wanted + " " + GetNtlmToken(wanted, name, secret, uri.DnsSafeHost, token);
				return true;
			}
			return false;
		}

		/// <summary>Connects to the URI's server, or keeps the connection to it; true when requests go to an HTTP proxy with absolute URIs.</summary>
		bool Connect(Uri uri) {
			bool tls = uri.Scheme == "https";
			bool viaProxy = proxyHost.Length > 0 && !ProxyChecker.IsBypassed(GetProxyExceptions(), uri.DnsSafeHost, uri.Port, null);
			bool absolute = viaProxy && !tls && !proxyTunnel;
			string key = uri.Scheme + "://" + uri.Authority;
			if (key == connectedTo && IsConnected())
				return absolute;
			if (IsConnected())
				ConnectInternal(false);
			FirewallSettings firewall = userFirewall;
			if (viaProxy && !absolute && (firewall == null || firewall.GetFirewallType() == 0)) {
				firewall = new FirewallSettings();
				firewall.SetFirewallType(proxyAuthScheme == 1 ? 8 : proxyAuthScheme == 4 ? 4 : proxyAuthScheme == 5 ? 5 : 1);
				firewall.SetHost(proxyHost);
				firewall.SetPort(proxyPort);
				if (proxyAuthScheme != 3) {
					firewall.SetUser(proxyUser);
					firewall.SetPassword(proxyPassword);
				}
			}
			base.SetFirewallSettings(firewall);
			SetSslStartMode(tls ? 1 : 3);
			StopReading();
			head = tail = 0;
			if (absolute)
				ConnectToHost(proxyHost, proxyPort);
			else
				ConnectToHost(uri.DnsSafeHost, uri.Port);
			while (!IsConnected()) {
				if (IsDisconnected())
					throw GetLastError() ?? new ErrorCodeException(32000, "Connection closed.");
				DoEvents();
			}
			connectedTo = key;
			StartTimeout();
			return absolute;
		}

		/// <summary>Reads the status line, the headers and the body (by length, chunks or until the close) of the response.</summary>
		void ReadResponse(string method) {
			string[] status;
			do {
				ResponseHeaders.Clear();
				status = ReadLine().Split(new[] { ' ' }, 3);
				if (status.Length < 2 || !status[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(status[1], out statusCode))
					throw new ErrorCodeException(152, "Not an HTTP response: " + string.Join(" ", status));
				RaiseStatus(status[0], statusCode, status.Length > 2 ? status[2] : "");
				for (string line; (line = ReadLine()).Length > 0;) {
					string name = HttpHeaderParser.GetHeaderName(line), value = HttpHeaderParser.GetHeaderValue(line);
					ResponseHeaders.Add(new KeyValuePair<string, string>(name, value));
					RaiseHeader(name, value);
					if (PacketUtil.SameIgnoreCase(name, "Set-Cookie"))
						ParseSetCookie(value);
				}
			} while (statusCode / 100 == 1);
			MemoryStream body = new MemoryStream();
			string length = Header("Content-Length"), encoding = Header("Transfer-Encoding"), connection = Header("Connection");
			bool toClose = false;
			if (method == "HEAD" || statusCode == 204 || statusCode == 304) {
			} else if (encoding != null && encoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) {
				for (long size; (size = Convert.ToInt64(ReadLine().Split(';')[0].Trim(), 16)) > 0; ReadLine())
					ReadBody(body, size);
				while (ReadLine().Length > 0) {
				}
			} else if (length != null)
				ReadBody(body, expected = long.Parse(length.Trim()));
			else {
				ReadBody(body, -1);
				toClose = true;
			}
			if (transferStarted)
				RaiseEndTransfer(1);
			transferStarted = false;
			expected = -1;
			response = body.ToArray();
			if (toClose || status[0] == "HTTP/1.0" && !PacketUtil.SameIgnoreCase(connection, "keep-alive") || PacketUtil.SameIgnoreCase(connection, "close")) {
				if (IsConnected())
					ConnectInternal(false);
				connectedTo = null;
			}
		}

		/// <summary>The value of the last response's header, or null.</summary>
		internal string Header(string name) {
			foreach (KeyValuePair<string, string> pair in ResponseHeaders)
				if (PacketUtil.SameIgnoreCase(pair.Key, name))
					return pair.Value;
			return null;
		}

		/// <summary>Raises the cookie hook with a Set-Cookie value's name, value, expiry, domain, path and secure flag.</summary>
		void ParseSetCookie(string header) {
			string[] parts = header.Split(';');
			int equals = parts[0].IndexOf('=');
			string expires = "", domain = "", path = "";
			bool secure = false;
			for (int i = 1; i < parts.Length; i++) {
				int at = parts[i].IndexOf('=');
				string name = (at < 0 ? parts[i] : parts[i].Substring(0, at)).Trim(), value = at < 0 ? "" : parts[i].Substring(at + 1).Trim();
				if (PacketUtil.SameIgnoreCase(name, "expires"))
					expires = value;
				else if (PacketUtil.SameIgnoreCase(name, "domain"))
					domain = value;
				else if (PacketUtil.SameIgnoreCase(name, "path"))
					path = value;
				else if (PacketUtil.SameIgnoreCase(name, "secure"))
					secure = true;
			}
			RaiseSetCookie(equals < 0 ? parts[0].Trim() : parts[0].Substring(0, equals).Trim(), equals < 0 ? "" : parts[0].Substring(equals + 1).Trim(), expires, domain, path, secure);
		}

		/// <summary>Closes a connection kept open from the last request, so the next request connects anew.</summary>
		public void Disconnect() {
			lock (SyncRoot) {
				if (IsConnected())
					ConnectInternal(false);
				connectedTo = null;
			}
		}

		/// <summary>Clears the request, the response and the credentials.</summary>
		public virtual void ResetFlow() {
			ExecuteAction(4);
			authorization = user = password = "";
			authScheme = 3;
		}

		/// <summary>Interrupts the current request by closing its connection; the request then fails.</summary>
		public virtual void Interrupt() {
			Disconnect();
		}

		public override void NotifyProgress(int level, string message, string category) {
			RaiseLog(level, message, category);
		}
		public override void NotifyConnected(int code, string description) {
			base.NotifyConnected(code, description);
			RaiseConnected(code, description);
		}
		public override void NotifyConnectionStatus(string message, int code, string description, string detail) {
			base.NotifyConnectionStatus(message, code, description, detail);
			RaiseConnectionStatus(message, code, description, detail);
		}
		public override void NotifyDisconnectResult(int code, string description) {
			base.NotifyDisconnectResult(code, description);
			RaiseDisconnected(code, description);
		}
		public override void OnError(int code, string description) {
			base.OnError(code, description);
			RaiseError(code, description);
		}

		// The event hooks. Those that report to nobody do nothing here; a subclass overrides them to raise its events.
		/// <summary>Connected: the connection to the server is up (code 0) or failed.</summary>
		public virtual void RaiseConnected(int code, string description) {
		}
		/// <summary>ConnectionStatus: a step of the firewall or TLS setup.</summary>
		public virtual void RaiseConnectionStatus(string message, int code, string description, string detail) {
		}
		/// <summary>Redirect: accept[0] false stops following location.</summary>
		public virtual void RaiseRedirect(string location, bool[] accept) {
		}
		/// <summary>Disconnected: the kept connection is gone.</summary>
		public virtual void RaiseDisconnected(int code, string description) {
			connectedTo = null;
		}
		/// <summary>Header: one response header.</summary>
		public virtual void RaiseHeader(string name, string value) {
		}
		/// <summary>SetCookie: a cookie the response sets.</summary>
		public virtual void RaiseSetCookie(string name, string value, string expires, string domain, string path, bool secure) {
		}
		/// <summary>StartTransfer: direction 0 the request body, 1 the response body.</summary>
		public virtual void RaiseStartTransfer(int direction) {
		}
		/// <summary>Transfer: a part of the body, with the bytes so far and the percent done (0 when the length is unknown).</summary>
		public virtual void RaiseTransfer(int direction, long bytesTransferred, int percentDone, byte[] data) {
		}
		/// <summary>EndTransfer.</summary>
		public virtual void RaiseEndTransfer(int direction) {
		}
		/// <summary>Error: an error of the connection.</summary>
		public virtual void RaiseError(int code, string description) {
		}
		/// <summary>Status: the status line's HTTP version, code and text.</summary>
		public virtual void RaiseStatus(string version, int code, string description) {
		}
		/// <summary>Log: goes to the connection's log sink unless a subclass takes it.</summary>
		public virtual void RaiseLog(int level, string message, string type) {
			LogInfo(message);
		}

		/// <summary>Receives the next bytes the connection delivers; false once it has closed.</summary>
		bool Fill() {
			byte[] data;
			if (head == tail)
				head = tail = 0;
			try {
				data = PacketUtil.ToBytes(ReadUntil(1, null));
			} catch (ErrorCodeException) {
				if (IsConnected())
					throw;
				return false;
			}
			if (tail + data.Length > inbox.Length) {
				byte[] grown = new byte[Math.Max(inbox.Length, 2 * (tail - head + data.Length))];
				Buffer.BlockCopy(inbox, head, grown, 0, tail - head);
				inbox = grown;
				tail -= head;
				head = 0;
			}
			Buffer.BlockCopy(data, 0, inbox, tail, data.Length);
			tail += data.Length;
			return true;
		}

		/// <summary>The next line, without its CR LF.</summary>
		string ReadLine() {
			for (int scanned = 0; ;) {
				int at = Array.IndexOf(inbox, (byte)10, head + scanned, tail - head - scanned);
				if (at >= 0) {
					string line = PacketUtil.GetAscii(inbox, head, at - head).TrimEnd('\r');
					head = at + 1;
					return line;
				}
				scanned = tail - head;
				if (!Fill())
					throw new ErrorCodeException(32000, "Connection closed before the response ended.");
			}
		}

		/// <summary>Copies length bytes of the body, or all until the connection closes when length is negative.</summary>
		void ReadBody(MemoryStream body, long length) {
			while (length != 0) {
				if (head == tail && !Fill()) {
					if (length < 0)
						return;
					throw new ErrorCodeException(32000, "Connection closed before the response ended.");
				}
				int count = (int)Math.Min(tail - head, length < 0 ? int.MaxValue : length);
				body.Write(inbox, head, count);
				if (!transferStarted)
					RaiseStartTransfer(1);
				transferStarted = true;
				RaiseTransfer(1, body.Length, expected > 0 ? (int)(100 * body.Length / expected) : 0, PacketUtil.SubArray(inbox, head, count));
				head += count;
				if (length > 0)
					length -= count;
			}
		}
	}
}
