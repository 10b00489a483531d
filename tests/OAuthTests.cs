// OAuthFlow against token and authorization endpoints the test serves on 127.0.0.1; its WebServer; KerberosLogger into the flow's log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using App.Cryptography;
using Xunit;

/// <summary>
/// Each test scripts a local HTTP server's answers, runs OAuthFlow against it, and then checks the
/// requests received and the flow's results.
/// </summary>
public class OAuthTests {
	/// <summary>Records the flow's send-response and log events.</summary>
	internal sealed class Events : IOAuthEvents {
		/// <summary>
		/// Each add takes a lock because events can arrive from threads other than the test's own.
		/// </summary>
		public readonly List<string> Lines = new List<string>();
		public void OnSendResponse(string path, string query, string[] headers, string[] body) {
			lock (Lines)
				Lines.Add("response " + path + "?" + query);
		}
		public void OnLog(int level, string message, string type) {
			lock (Lines)
				Lines.Add("log " + level + " " + message + " " + type);
		}
		public void OnLaunchBrowser(string[] url, string[] command) { }
		public void OnConnected(int code, string description) { }
		public void OnConnectionStatus(string message, int code, string description) { }
		public void OnRedirect(string location, bool[] accept) { }
		public void OnDisconnected(int code, string description) { }
		public void OnHeader(string name, string value) { }
		public void OnSetCookie(string name, string value, string expires, string domain, string path, bool secure) { }
		public void OnStartTransfer(int direction) { }
		public void OnTransfer(int direction, long bytesTransferred, int percentDone, byte[] data) { }
		public void OnEndTransfer(int direction) { }
		public void OnError(int code, string description) { }
		public void OnStatus(string version, int code, string description) { }
	}

	/// <summary>An HTTP/1.1 server answering each request (request line, then body) with answer's full response; returns its base URL.</summary>
	static string Serve(Func<string, string, string> answer, List<string> requests) {
		// Each connection serves one request: the handler records it, writes answer's response and
		// returns.
		int port = ProxiedSocketTests.Serve(client => {
			StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
			string line = reader.ReadLine();
			int length = 0;
			// Only Content-Length is taken from the headers, matched case-insensitively; without
			// it the body is read as empty.
			for (string header; (header = reader.ReadLine()) != "";)
				if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
					length = int.Parse(header.Substring(15).Trim());
			char[] body = new char[length];
			// Content-Length counts bytes but the loop reads ASCII characters, so the two match
			// only for ASCII bodies, which is what the flow's form posts are.
			for (int read = 0; read < length;)
				read += reader.Read(body, read, length - read);
			lock (requests)
				requests.Add(line + " " + new string(body));
			// Responses go out as UTF-8, which is why Json measures Content-Length with
			// UTF8.GetByteCount: the "ü" in a description counts as 2 bytes.
			byte[] response = Encoding.UTF8.GetBytes(answer(line, new string(body)));
			client.GetStream().Write(response, 0, response.Length);
		});
		return "http://127.0.0.1:" + port;
	}

	static string Json(int status, string json) {
		return "HTTP/1.1 " + status + " X\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\nConnection: close\r\n\r\n" + json;
	}

	/// <summary>A JWT access token whose payload, {"sub":"ann","n":"Zo\u00eb?"}, holds '_' in base64url.</summary>
	const string Jwt = "eyJhbGciOiJub25lIn0.eyJzdWIiOiJhbm4iLCJuIjoiWm_Dqz8ifQ.c2ln";

	/// <summary>
	/// The refresh token "ref-2" lets each grant test check that the flow stores the new refresh
	/// token.
	/// </summary>
	static readonly string Token = Json(200, "{\"access_token\":\"" + Jwt + "\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"ref-2\"}");

	static OAuthFlow Flow(string tokenUrl, Events events = null) {
		OAuthFlow flow = new OAuthFlow(events, new object());
		flow.SetClientId("app");
		flow.SetClientSecret("secret");
		flow.SetServerTokenURL(tokenUrl);
		return flow;
	}

	[Theory]
	[InlineData(3, "grant_type=client_credentials")]
	[InlineData(2, "grant_type=password&client_id=app&username=bob&password=secret")]
	[InlineData(0, "refresh_token=old&client_id=app&client_secret=secret&grant_type=refresh_token")]
	public void GetsABearerTokenByGrant(int grant, string expected) {
		List<string> requests = new List<string>();
		OAuthFlow flow = Flow(Serve((line, body) => Token, requests) + "/token");
		flow.SetFlowMode(grant);
		flow.ApplyOption(new ConfigRequest("Username=bob"));
		if (grant == 0)
			flow.SetRefreshToken("old");
		// With no token held, GetBearerHeader makes the token request itself.
		Assert.Equal("Bearer " + Jwt, flow.GetBearerHeader());
		// Each mode's body must begin as shown: mode 3 with only the client_credentials grant,
		// mode 2 with the password grant using the Username option, and mode 0 with the refresh
		// token set beforehand.
		Assert.StartsWith("POST /token HTTP/1.1 " + expected, requests[0]);
		Assert.Equal("ref-2", flow.GetRefreshToken());
		// The decoded payload must keep its non-ASCII character, so the flow has to read the '_'
		// as base64url and the bytes as UTF-8.
		Assert.Equal("{\"sub\":\"ann\",\"n\":\"Zo\u00eb?\"}", flow.ApplyOption(new ConfigRequest("JWTPayload")));
	}

	[Fact]
	public void AnOAuthErrorGivesTheServersErrorText() {
		// The accented characters and 300 extra characters check that the error text reaches the
		// message whole and undamaged.
		string description = "Client inconnu \u00e0 Z\u00fcrich: " + new string('x', 300);
		OAuthFlow flow = Flow(Serve((line, body) => Json(400, "{\"error\":\"invalid_client\",\"error_description\":\"" + description + "\"}"), new List<string>()) + "/token");
		flow.SetFlowMode(3);
		string message = Assert.Throws<ErrorCodeException>(() => flow.GetBearerHeader()).Message;
		Assert.Contains("invalid_client", message);
		Assert.Contains(description, message);
	}

	[Fact]
	public void DeviceCodeIsPolledUntilTheTokenComes() {
		List<string> requests = new List<string>();
		int polls = 0;
		// polls is incremented before the comparison, so the first poll answers
		// authorization_pending and the second returns Token.
		string server = Serve((line, body) => line.StartsWith("POST /device") ?
			Json(200, "{\"device_code\":\"dev-7\",\"user_code\":\"WXYZ\",\"verification_uri\":\"http://127.0.0.1/verify\",\"expires_in\":30,\"interval\":1}") :
			++polls < 2 ? Json(400, "{\"error\":\"authorization_pending\"}") : Token, requests);
		OAuthFlow flow = Flow(server + "/token");
		flow.SetServerAuthURL(server + "/device");
		flow.SetClientProfile(2);
		Assert.Equal(809, Assert.Throws<ErrorCodeException>(() => flow.GetBearerHeader()).GetErrorCode());
		// The user code stays readable after the failed first call.
		Assert.Equal("WXYZ", flow.ApplyOption(new ConfigRequest("DeviceUserCode")));
		Assert.Equal("Bearer " + Jwt, flow.GetBearerHeader());
		// Across both calls the server sees exactly three requests: the device request and two
		// polls, the last carrying the device code and the client id.
		Assert.Equal(3, requests.Count);
		Assert.Contains("code=dev-7&client_id=app", requests[2]);
	}

	/// <summary>Puts an xdg-open on PATH that, like a browser, follows the URL it is given (after the launcher has returned).</summary>
	static void InstallBrowser() {
		string dir = Path.Combine(Path.GetTempPath(), "oauth-browser");
		Directory.CreateDirectory(dir);
		string script = Path.Combine(dir, "xdg-open");
		// The fetch runs in the background after a delay so that the launcher returns first.
		// urllib follows the 302 from /authorize, which is how the code reaches the flow's web
		// server. The script needs sh, python3 and chmod.
		File.WriteAllText(script, "#!/bin/sh\n(sleep 0.3; python3 -c 'import sys,urllib.request; urllib.request.urlopen(sys.argv[1]).read()' \"$1\") >/dev/null 2>&1 &\n");
		System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
		// PATH is prefixed only when the directory is not already first, so repeated calls do not
		// keep growing it.
		if (!Environment.GetEnvironmentVariable("PATH").StartsWith(dir))
			Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));
	}

	[Theory]
	[InlineData("s-42", true, false)]
	[InlineData("forged", false, false)]
	[InlineData("s-42", true, true)]
	public void AuthorizationCodeComesToTheWebServerWithItsState(string returnedState, bool accepted, bool pkce) {
		InstallBrowser();
		List<string> requests = new List<string>();
		string server = Serve((line, body) => {
			if (!line.StartsWith("GET /authorize"))
				return Token;
			// The redirect target is whatever redirect_uri the authorize request carried, so the
			// code and state go back to the flow's own server.
			string redirect = Uri.UnescapeDataString(Regex.Match(line, "redirect_uri=([^& ]*)").Groups[1].Value);
			return "HTTP/1.1 302 Found\r\nLocation: " + redirect + "/?code=c-9&state=" + returnedState + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
		}, requests);
		OAuthFlow flow = Flow(server + "/token");
		flow.SetServerAuthURL(server + "/authorize");
		// A returned state of "forged" does not match this value, so that case must end in error
		// 809.
		flow.SetState("s-42");
		flow.ApplyOption(new ConfigRequest("WebServerHost=127.0.0.1"));
		if (pkce) {
			// The flow builds the URL again before the browser opens it.
			flow.ApplyOption(new ConfigRequest("CodeChallengeMethod=1"));
			flow.BuildAuthorizationUrl();
		}
		if (!accepted) {
			Assert.Equal(809, Assert.Throws<ErrorCodeException>(() => flow.GetBearerHeader()).GetErrorCode());
			return;
		}
		Assert.Equal("Bearer " + Jwt, flow.GetBearerHeader());
		// Under this challenge method the token request's code_verifier must equal the
		// code_challenge sent to /authorize; Regex.Escape keeps the value literal inside the
		// pattern.
		string verifier = pkce ? "code_verifier=" + Regex.Escape(Regex.Match(requests[0], "code_challenge=([^& ]+)").Groups[1].Value) + "&" : "";
		Assert.Matches("^POST /token HTTP/1.1 code=c-9&redirect_uri=http%3A%2F%2F127.0.0.1%3A[0-9]+&client_id=app&client_secret=secret&" + verifier + "grant_type=authorization_code", requests[1]);
	}

	static byte[] Base64Url(string text) {
		text = text.Replace('-', '+').Replace('_', '/');
		// Pads to a multiple of 4: a length of 10 gets (4 - 2) % 4 = 2 '=' signs, and a length of
		// 8 gets none.
		return Convert.FromBase64String(text.PadRight(text.Length + (4 - text.Length % 4) % 4, '='));
	}

	[Fact]
	public void JwtBearerAssertionIsSignedRs256WithTheKeyOfAPfx() {
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		// openssl must be on PATH. It writes a self-signed 2048-bit RSA certificate and a PFX
		// protected by "pw" into the temporary directory.
		foreach (string arguments in new[] { "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=svc", "pkcs12 -export -out svc.pfx -inkey key.pem -in cert.pem -passout pass:pw" })
			using (System.Diagnostics.Process openssl = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }))
				openssl.WaitForExit();
		System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(Path.Combine(dir, "cert.pem"));
		List<string> claims = new List<string>();
		string tokenUrl = Serve((line, body) => {
			// The server accepts only a valid RS256 signature over "header.payload" made with the
			// certificate's key, together with a body that begins with the jwt-bearer grant. It
			// also records the decoded header and payload for the later claim check.
			string[] jwt = Uri.UnescapeDataString(Regex.Match(body, "assertion=([^&]*)").Groups[1].Value).Split('.');
			bool valid = ((System.Security.Cryptography.RSACryptoServiceProvider)cert.PublicKey.Key).VerifyData(Encoding.ASCII.GetBytes(jwt[0] + "." + jwt[1]), "SHA256", Base64Url(jwt[2]));
			claims.Add(Encoding.UTF8.GetString(Base64Url(jwt[0])) + Encoding.UTF8.GetString(Base64Url(jwt[1])));
			return valid && body.StartsWith("grant_type=urn%3Aietf%3Aparams%3Aoauth%3Agrant-type%3Ajwt-bearer&") ? Token : Json(400, "{\"error\":\"invalid_grant\"}");
		}, new List<string>()) + "/token";
		OAuthFlow flow = Flow(tokenUrl);
		flow.SetClientProfile(4);
		foreach (string setting in new[] { "JWTCertStoreType=2", "JWTCertStore=" + Path.Combine(dir, "svc.pfx"), "JWTCertStorePassword=pw", "JWTCertSubject=*", "JWTIssuer=svc@example", "JWTAudience=" + tokenUrl })
			flow.ApplyOption(new ConfigRequest(setting));
		Assert.Equal("Bearer " + Jwt, flow.GetBearerHeader());
		// The header and claims must appear in exactly this order, and the '/' characters in aud
		// must be escaped as "\/".
		Assert.Matches("^\\{\"typ\":\"JWT\",\"alg\":\"RS256\"\\}\\{\"iss\":\"svc@example\",\"aud\":\"http:\\\\/\\\\/127.0.0.1:[0-9]+\\\\/token\",\"iat\":[0-9]+,\"exp\":[0-9]+\\}$", claims[0]);
		// The directory is deleted only if every assertion above passed.
		Directory.Delete(dir, true);
	}

	[Fact]
	public void WebServerAnswersAGetAndHandsItsPathToTheFlow() {
		Events events = new Events();
		OAuthFlow flow = new OAuthFlow(events, new object());
		flow.StartWebServer();
		flow.EmbeddedServer.SetRunning(true);
		// A path other than the root gets a 404 but still raises OnSendResponse, as the recorded
		// lines show.
		Assert.StartsWith("HTTP/1.1 404 Not Found", Get(flow.GetServerPort(), "/favicon.ico"));
		string page = Get(flow.GetServerPort(), "/?code=abc&state=");
		Assert.StartsWith("HTTP/1.1 200 OK", page);
		Assert.Contains("Authorization Successful", page);
		// Each GET raises one response event with its path and query split at '?'; the favicon
		// request has an empty query.
		Assert.Equal(new[] { "response /favicon.ico?", "response /?code=abc&state=" }, events.Lines.ToArray());
		flow.StopWebServer();
	}

	/// <summary>
	/// Returns only once the server closes the connection, and the 10-second receive timeout turns
	/// a hang into a failure.
	/// </summary>
	static string Get(int port, string path) {
		using (TcpClient client = new TcpClient("127.0.0.1", port)) {
			client.ReceiveTimeout = 10000;
			byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n");
			client.GetStream().Write(request, 0, request.Length);
			return new StreamReader(client.GetStream()).ReadToEnd();
		}
	}

	[Fact]
	public void KerberosLoggerWritesToTheRequestersLog() {
		Events events = new Events();
		KerberosLogger logger = new KerberosLogger(null, null, new OAuthFlow(events, new object()));
		logger.LogEvent(2, "ticket granted", "");
		logger.LogDetail(1, "AS-REQ");
		// The level is kept, the message gains a "[Kerberos] " prefix and the type becomes
		// "Kerberos" even though "" was passed. LogDetail logs at level 3 in the form "Direction:
		// n, Description: text".
		Assert.Equal(new[] { "log 2 [Kerberos] ticket granted Kerberos", "log 3 [Kerberos] Direction: 1, Description: AS-REQ Kerberos" }, events.Lines.ToArray());
	}
}
