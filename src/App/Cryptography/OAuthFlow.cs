/*
 * Gets OAuth access tokens for an HTTP client. It builds authorization URLs, posts form-encoded
 * token requests, and copies JSON response fields into the shared parameters list and the token
 * fields. GetBearerHeader is the entry point: it picks a path by clientProfile and grantType, such
 * as a browser redirect to the embedded web server, a password or client-credentials post,
 * device-code polling, a signed RS256 JWT assertion, or admin consent, and it returns a "Bearer"
 * header value. Browser redirects reach HandleRedirectRequest, which parses the query, stores the
 * code or token when state matches, answers the browser and stops the server; stopping the server
 * ends the wait loops in AuthorizeInBrowser and GetTokenImplicit. Entries built for outgoing URLs
 * and values parsed from responses share one parameters list and are told apart by IsRequest, and
 * each response parse clears that list. ApplyOption maps named settings onto these fields.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace App.Cryptography {
internal sealed partial class OAuthFlow : HttpRequester {

  public string GetAccessToken() {
    return accessToken;
  }

  public void SetAccessToken(string value) {
    accessToken = value;
  }

  public void SetAuthorizationCode(string value) {
    authorizationCode = value;
  }

  public string GetPkceVerifier() {
    return pkceVerifier;
  }

  public void SetPkceVerifier(string value) {
    pkceVerifier = value;
  }

  public int GetFlowMode() {
    return grantType;
  }

  public void SetFlowMode(int value) {
    // The value is stored first and then checked, so anything outside 0 through 4 falls back to 0.
    // For example, 7 becomes 0, which GetBearerHeader sends to its default browser branch.
    grantType = value;
    // Make sure the value specified in valid.
    if (!(grantType >= 0 && grantType <= 4)) {
      grantType = 0;
    }
  }

  public void SetRefreshToken(string value) {
    refreshToken = value;
  }

  public void SetTokenType(string value) {
    // Lowercasing with the invariant culture makes "Bearer", "BEARER" and "bearer" all map to 0.
    // Any other text leaves tokenType at its previous value.
    value = value.ToLower(CultureInfo.InvariantCulture);
    if (value.Equals("bearer")) {
      tokenType = 0; // TOKEN_TYPE_BEARER
    }
    else if (value.Equals("mac")) {
      tokenType = 1; // TOKEN_TYPE_MAC
    }
  }

  public string GetTokenType() {
    string result;
    // This is the reverse of SetTokenType. Any tokenType other than 0 or 1 reads back as
    // "Unknown".
    switch (tokenType) {
      case 0:
        result = "Bearer";
        break;

      case 1:
        result = "MAC";
        break;

      default:
        result = "Unknown";
        break;
      }
    return result;
  }

  public int GetExpiresIn() {
    return expiresIn;
  }

  private void SetExpiresIn(string value) {
    // Null or empty input leaves expiresIn unchanged, so a response without expires_in keeps the
    // lifetime from an earlier response.
    if (!IsEmpty(value)) {
      expiresIn = ((ConnectionBase)this).ParseInt(value);
    }
  }

  public string GetServiceAccountKey() {
    return serviceAccountKey;
  }

  public void SetServiceAccountKey(string value) {
    // The raw argument is kept as the key value even when it names a file whose content is parsed
    // instead.
    serviceAccountKey = value;
    string data = value;
    FileStreamSource stream = null;
    try {
      // The value is first tried as a file path. If the file exists, its UTF-8 content replaces
      // data; otherwise data is parsed as JSON text directly.
      FileHandle file = new FileHandle(data);
      if (file.FileExists()) {
        stream = new FileStreamSource(file);
        // The buffer is sized from Available(), and ReadFully fills exactly that many bytes.
        byte[] content = new byte[stream.Available()];
        stream.ReadFully(content, 0, content.Length);
        data = PacketUtil.Utf8String(content);
      }

      // The JSON is parsed strictly into a tree so that ReadJsonValue can select absolute paths
      // afterwards. A parse failure jumps to the empty catch, which leaves every field below
      // unchanged.
      JsonReader json = new JsonReader(null, new object());
      json.SetBuildTree(true);
      json.SetStrict(true);
      json.Parse(data);

      // ReadJsonValue returns "" for a missing path or a lookup error. Each field below overrides
      // its setting only when it is non-empty, so a partial key file changes only the settings it
      // contains.
      string privateKey = ReadJsonValue(json, "/json/private_key");
      if (privateKey.Length > 0) {
        // A private key switches the JWT certificate source to this key text with store type 7, an
        // empty password and subject "*".
        jwtCertStore = privateKey;
        jwtCertStoreType = 7;
        jwtCertStorePassword = "";
        jwtCertSubject = "*";
      }

      string clientEmail = ReadJsonValue(json, "/json/client_email");
      if (clientEmail.Length > 0) {
        jwtIssuer = clientEmail;
      }

      string jsonClientId = ReadJsonValue(json, "/json/client_id");
      if (jsonClientId.Length > 0) {
        clientId = jsonClientId;
      }

      string tokenUri = ReadJsonValue(json, "/json/token_uri");
      if (tokenUri.Length > 0) {
        // The token URI serves as both the token endpoint and the JWT audience claim.
        serverTokenUrl = tokenUri;
        jwtAudience = tokenUri;
      }

      string authUri = ReadJsonValue(json, "/json/auth_uri");
      if (authUri.Length > 0) {
        serverAuthUrl = authUri;
      }
    } catch (Exception) {
    } finally {
      // Exceptions from disposal are ignored so that they do not replace the outcome of the parse.
      if (stream != null) {
        try {
          stream.Dispose();
        } catch (Exception) {
        }
        stream = null;
      }
    }
  }

  public bool IsSecureServer() {
    // Both server queries are delegated to the embedded server. IsSecureServer picks the https or
    // http scheme of the generated return URL.
    return EmbeddedServer.IsSslEnabled();
  }

  public int GetServerPort() {
    return EmbeddedServer.GetLocalPort();
  }

  public string GetResponseType() {
    return responseType;
  }

  public void SetResponseType(string value) {
    responseType = value;
  }

  public bool IsComplete() {
    return complete;
  }

  public string GetSuccessPage() {
    return successPage;
  }

  public void SetSuccessPage(string value) {
    successPage = value;
  }

  public string GetFailurePage() {
    return failurePage;
  }

  public void SetFailurePage(string value) {
    failurePage = value;
  }

  public string GetProductImageTag() {
    // The image setting can be a URL or a local file path; BuildImageTag turns either into markup
    // for the response page.
    return BuildImageTag(productImage);
  }

  public string GetCompanyImageTag() {
    return BuildImageTag(companyImage);
  }

  /// <summary>
  /// Converts an image from a URL or a file to an embeddable HTML string.
  /// </summary>
  public string BuildImageTag(string source) {
    string result;
    if (source.StartsWith("http://", StringComparison.Ordinal) || source.StartsWith("https://", StringComparison.Ordinal)) {
      result = "<img src=\"" + source + "\" />";
    } else {
      FileHandle file = new FileHandle(source);
      if (file.FileExists()) {
        // The file is read in 64 KiB chunks into a growable buffer until ReadChunk returns zero or
        // less.
        GrowableByteBuffer buffer = new GrowableByteBuffer();
        byte[] chunk = new byte[65536];
        int count;
        FileStreamSource stream = null;
        try {
          stream = new FileStreamSource(file);
          while ((count = stream.ReadChunk(chunk)) > 0) {
            buffer.Write(chunk, 0, count);
          }
          stream.Dispose();
        }
        catch (Exception) {
          // Any failure while reading becomes error 305, which names the path. The finally block
          // still disposes the stream.
          throw new ErrorCodeException(305, "Could not read file (" + file.GetPath() + ").");
        }
        finally {
          if (stream != null) {
            try {
              stream.Dispose();
            }
            catch (Exception) {
            }
          }
        }
        // A case-sensitive ".svg" suffix returns the file as UTF-8 text so the markup is inlined
        // directly. Every other file becomes a base64 data URI labelled image/png.
        if (source.EndsWith(".svg", StringComparison.Ordinal)) {
          result = PacketUtil.Utf8String(buffer.ToArray());
        }
        else {
          string encoded = PacketUtil.ToBase64String(buffer.ToArray());
          result = "<img src=\"data:image/png;base64," + encoded + "\" />";
        }
      }
      else {
        // A path with no file behind it yields null. BuildResponsePage concatenates the result, so
        // it renders as nothing there.
        result = null;
      }
    }
    return result;
  }

  private void ResetFlowState() {
    // Every per-flow field goes back to its default: complete and buildAuthorizationUrl become
    // true, the JWT validity becomes 3600 seconds and the algorithm RS256. clientId, clientSecret,
    // the server URLs, tokenType, expiresIn and pollingInterval are not in this list and are kept.
    accessToken = "";
    authorizationCode = "";
    authorizationScope = "";
    authorizationUrl = "";
    buildAuthorizationUrl = true;
    parameters.Clear();
    refreshToken = "";
    returnUrl = "";
    cancelled = false;
    browserResponseTimeout = 0;
    browserDeadline = 0L;
    tokenInfoFieldNames.Clear();
    tokenInfoFieldValues.Clear();
    tokenInfoUrl = "https://www.googleapis.com/oauth2/v1/tokeninfo";
    deviceGrantType = "http://oauth.net/grant_type/device/1.0";
    createNoWindow = true;
    jwtCertStore = "";
    jwtCertStoreType = 0;
    jwtCertStorePassword = "";
    jwtCertSubject = "*";
    jwtSubject = "";
    jwtIssuer = "";
    jwtAudience = "";
    jwtValidityTime = 3600;
    jwtAlgorithm = "RS256";
    jwtPayload = "";
    jwtAssertion = "";
    jwtServiceProvider = 0;
    formVarNames.Clear();
    formVarValues.Clear();
    office365ServiceCapability = "";
    office365ServiceApiVersion = "";
    office365ServiceEndpoint = "";
    grantType = 0;
    state = "";
    responseType = "";
    qm = false;
    complete = true;
    encodeBearerToken = true;
    allowLaunchBrowser = true;
    pkceChallengeEncoding = 0;
    pkceVerifier = "";
    lQ = "";
    qv.Clear();
    qx.Clear();
  }

  private bool IsFlow(int mode) {
    // True only when the grant type matches and clientProfile is 0 or 3, the two profiles for
    // which GetBearerHeader dispatches on grantType.
    return mode == grantType && (clientProfile == 0 || clientProfile == 3);
  }

  private static bool IsEmpty(string value) {
    // Null and "" are treated the same everywhere this helper is used.
    return value == null || !(value.Length > 0);
  }

  private static bool EqualsIgnoreCase(string first, string second) {
    // Returns false when either side is empty, even if both are. PollDeviceToken relies on this:
    // an empty "error" value ends its loop.
    if (IsEmpty(first) || IsEmpty(second)) {
      return false;
    }
    return first.ToLower(CultureInfo.InvariantCulture).Equals(second.ToLower(CultureInfo.InvariantCulture));
  }

  private string GetResponseParam(string name) {
    // Only response entries (isRequest false) are searched. A missing name gives "", so callers
    // can test with IsEmpty without a null check.
    int index = FindParam(name, false);
    if (index < 0) {
      return "";
    }
    FormParameter param = (FormParameter)parameters[index];
    return param.GetValue();
  }

  private int FindParam(string name, bool isRequest) {
    // Only the searched name is lowercased; stored names are compared exactly, so a match needs
    // the stored name in lowercase. The first matching entry wins.
    name = name.ToLower(CultureInfo.InvariantCulture);
    for (int index = 0; index < parameters.Count; index++) {
      FormParameter param = (FormParameter)parameters[index];
      if (param.IsRequest() == isRequest && param.GetName().Equals(name)) {
        return index;
      }
    }
    return -1;
  }

  private void AddRequestParam(string name, string value) {
    // Nothing is added when a request entry with this name already exists or the value is empty.
    // The first value therefore stays across repeated BuildAuthorizationUrl calls, and unset
    // values such as an empty state are left out of the URL.
    if (!(FindParam(name, true) >= 0 || IsEmpty(value))) {
      parameters.Add(new FormParameter(name, value));
    }
  }

  private static string GetBrowserCommand() {
    string platform = "win";
    string command;
    // Any Unix platform that has both /Applications and /System directories counts as mac, any
    // other Unix platform as linux, and every other platform as win.
    if (Environment.OSVersion.Platform == PlatformID.Unix) {
      if (Directory.Exists("/Applications") && Directory.Exists("/System")) {
        platform = "mac";
      }
      else {
        platform = "linux";
      }
    }

    // The result is "cmd.exe /C start", "open" or "xdg-open". LaunchBrowser later splits this
    // string at its first space.
    if (platform.IndexOf("win", StringComparison.Ordinal) >= 0) {
      command = "cmd.exe /C start";
    }
    else if (platform.IndexOf("mac", StringComparison.Ordinal) >= 0) {
      command = "open";
    }
    else {
      command = "xdg-open";
    }
    return command;
  }

  private static void LaunchBrowser(string command, string url, bool wait, bool createNoWindow) {
    string platform = "win";
    // The same platform test as GetBrowserCommand, repeated so that URL escaping below follows the
    // platform and not the command text.
    if (Environment.OSVersion.Platform == PlatformID.Unix) {
      if (Directory.Exists("/Applications") && Directory.Exists("/System")) {
        platform = "mac";
      }
      else {
        platform = "linux";
      }
    }

    try {
      if (platform.IndexOf("win", StringComparison.Ordinal) >= 0) {
        // On Windows the cmd metacharacters are escaped with a caret. The caret itself is doubled
        // first so the carets added for &, |, < and > are not doubled again, and double quotes
        // become %22.
        url = url.Replace("^", "^^").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>").Replace("\"", "%22");
      }
      // The URL is appended and the line is split at the first space: the program is the text
      // before it, and the arguments are the rest, leading space included. For example, "cmd.exe
      // /C start" gives FileName "cmd.exe" and Arguments " /C start <url>", and "open" gives
      // FileName "open" and Arguments " <url>".
      command = command + " " + url;
      url = command.Substring(command.IndexOf(' '));
      command = command.Substring(0, command.IndexOf(' '));

      if (wait) {
        // The wait path runs the program without the shell and collects its standard error through
        // the collector's handler. It blocks until the program exits.
        ProcessErrorCollector collector = new ProcessErrorCollector();
        Process process = new Process();
        collector.errors = new StringBuilder();

        process.StartInfo.WorkingDirectory = Environment.SystemDirectory;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.FileName = command;
        process.StartInfo.CreateNoWindow = createNoWindow;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.Arguments = url;
        process.ErrorDataReceived += new DataReceivedEventHandler(collector.OnErrorDataReceived);
        process.Start();
        // Asynchronous reading of standard error must begin after Start, or no ErrorDataReceived
        // events are raised.
        process.BeginErrorReadLine();
        process.WaitForExit();
        process.Close();
        // Any text written to standard error becomes an exception after the program exits, even
        // when the program's exit status would have been success.
        if (collector.errors.ToString() != "") {
          throw new Exception(collector.errors.ToString());
        }
      }
      else {
        // Without waiting, the program is started and control returns at once. GetTokenImplicit
        // uses this path.
        Process.Start(command, url);
      }
    }
    catch (IOException e) {
      throw new ErrorCodeException((Exception)e);
    }
  }

  private void SplitInto(string text, string separator, StringList target) {
    // Tokens are appended to target without clearing it first, so callers clear the list when they
    // reuse it.
    PathTokenizer splitter = new PathTokenizer(text, separator);
    while (splitter.HasMoreTokens()) {
      target.Add(splitter.Next());
    }
  }

  private void WaitSeconds(int seconds) {
    // The method loops while the deadline is still ahead, pumping events with DoEvents on each
    // pass. Interrupt sets cancelled, which makes it return early.
    FileTimeValue deadline = new FileTimeValue().AddSeconds(seconds);
    while (!cancelled && deadline.MillisecondsSince(FileTimeValue.Now()) > 0) {
      DoEvents();
    }
  }

  private void RequestDeviceCode() {
    // ClientId and ServerAuthURL must both be set first. The device authorization request goes to
    // the auth URL, not the token URL.
    if (IsEmpty(clientId)) {
      throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
    }
    if (IsEmpty(serverAuthUrl)) {
      throw new ErrorCodeException(802, "The ServerAuthURL property must be set before calling this method.");
    }

    CharBuffer request = new CharBuffer();
    request.AppendText("client_id=");
    request.AppendEncoded(clientId);
    if (!IsEmpty(authorizationScope)) {
      request.AppendText("&scope=");
      request.AppendEncoded(authorizationScope);
    }
    // The error check is on, so an error response throws here before any field is read.
    PostTokenRequest(serverAuthUrl, request.GetText(), true);

    // The returned device code is kept in authorizationCode, where PollDeviceToken and
    // GetTokenWithDeviceCode expect it.
    authorizationCode = GetResponseParam("device_code");
    SetExpiresIn(GetResponseParam("expires_in"));
    string interval = GetResponseParam("interval");
    // The polling interval changes only when the server sends one; otherwise the configured
    // PollingInterval stays.
    if (!IsEmpty(interval)) {
      pollingInterval = ((ConnectionBase)this).ParseInt(interval);
    }
  }

  private void PollDeviceToken() {
    if (IsEmpty(clientId)) {
      throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
    }
    if (IsEmpty(serverTokenUrl)) {
      throw new ErrorCodeException(810, "The ServerTokenURL property must be set before calling this method.");
    }
    // This method needs the device code that RequestDeviceCode stored.
    if (IsEmpty(authorizationCode)) {
      throw new ErrorCodeException(809, "No AuthorizationCode specified. Call GetAuthorizationURL first to populate AuthorizationCode automatically.");
    }

    CharBuffer request = new CharBuffer();
    request.AppendText("code=");
    request.AppendEncoded(authorizationCode);
    request.AppendText("&client_id=");
    request.AppendEncoded(clientId);
    if (!IsEmpty(clientSecret)) {
      request.AppendText("&client_secret=");
      request.AppendEncoded(clientSecret);
    }
    request.AppendText("&grant_type=");
    // The grant type is appended without encoding, unlike the other values, and defaults to the
    // value set in ResetFlowState.
    request.AppendText(deviceGrantType);

    // Seeding error with the pending value makes the loop run at least once, as long as the flow
    // is not cancelled and expiresIn is positive. Each pass waits pollingInterval seconds and
    // subtracts it from expiresIn. For example, expiresIn 1800 and interval 5 allow at most 360
    // polls.
    string error = "authorization_pending";
    while (!cancelled && expiresIn > 0 && IsEmpty(accessToken) && EqualsIgnoreCase(error, "authorization_pending")) {
      WaitSeconds(pollingInterval);
      expiresIn -= pollingInterval;
      // The post runs without its error check, so an error reply is read from the response rather
      // than thrown. The loop ends when a token arrives or the error is no longer the pending
      // value.
      PostTokenRequest(serverTokenUrl, request.GetText(), false);
      error = GetResponseParam("error");
    }

    // Any remaining error throws 811. This includes the pending value itself when time ran out or
    // the flow was cancelled, and it also covers the case where expiresIn was already zero so no
    // poll ran.
    if (!IsEmpty(error)) {
      throw new ErrorCodeException(811, "Error: " + error);
    }
  }

  private void RequestToken(bool refresh) {
    // Profile 4 (the JWT assertion flow) skips the client id and code checks, because its body
    // carries an assertion instead.
    if (clientProfile != 4) {
      if (IsEmpty(clientId)) {
        throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
      }
      if (!refresh && IsEmpty(authorizationCode)) {
        throw new ErrorCodeException(809, "No AuthorizationCode specified.");
      }
    }
    if (IsEmpty(serverTokenUrl)) {
      throw new ErrorCodeException(810, "The ServerTokenURL property must be set before calling this method.");
    }

    CharBuffer request = new CharBuffer();
    if (clientProfile == 4) {
      // Provider 1 sends a client-credentials request with the assertion as a client assertion.
      // Provider 0 sends the assertion itself as a JWT bearer grant.
      if (jwtServiceProvider == 1) {
        request.AppendText("scope=");
        request.AppendEncoded(authorizationScope);
        request.AppendText("&client_id=");
        request.AppendEncoded(clientId);
        request.AppendText("&client_assertion_type=");
        request.AppendEncoded("urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
        request.AppendText("&client_assertion=");
        request.AppendEncoded(jwtAssertion);
        request.AppendText("&grant_type=client_credentials");
      }
      else if (jwtServiceProvider == 0) {
        request.AppendText("grant_type=");
        request.AppendEncoded("urn:ietf:params:oauth:grant-type:jwt-bearer");
        request.AppendText("&assertion=");
        request.AppendEncoded(jwtAssertion);
      }
    }
    else {
      // A refresh sends the stored refresh token. Otherwise the authorization code is sent with
      // the redirect URI.
      if (refresh) {
        request.AppendText("refresh_token=");
        request.AppendEncoded(refreshToken);
      }
      else {
        request.AppendText("code=");
        request.AppendEncoded(authorizationCode);
        // redirect_uri is sent when a return URL exists or IncludeEmptyRedirectURI is set. With
        // that setting and no return URL, the server receives "redirect_uri=" with an empty value.
        if (returnUrl.Length > 0 || includeEmptyRedirectUri) {
          request.AppendText("&redirect_uri=");
          request.AppendEncoded(returnUrl);
        }
      }

      // With AuthMethod 1, the client id and secret go to the HTTP authentication settings instead
      // of the body. They are not cleared afterwards here.
      if (authMethod == 1) {
        SetAuthScheme(0);
        SetUser(clientId);
        SetPassword(clientSecret);
      }
      else {
        request.AppendText("&client_id=");
        request.AppendEncoded(clientId);
        if (!IsEmpty(clientSecret)) {
          request.AppendText("&client_secret=");
          request.AppendEncoded(clientSecret);
        }
        else if (jwtServiceProvider == 1 && !PacketUtil.HasNoText(jwtCertStore)) {
          string assertion = "";
          try {
            assertion = BuildJwt();
          }
          catch (Exception) {
          }
          if (assertion.Length > 0) {
            jwtAssertion = assertion;
            request.AppendText("&client_assertion_type=");
            request.AppendEncoded("urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
            request.AppendText("&client_assertion=");
            request.AppendEncoded(assertion);
          }
        }
      }

      // The PKCE verifier goes only with the code grant (grantType 0) when an encoding is chosen.
      // It must be the verifier that CreateCodeChallenge made while building the authorization
      // URL.
      if (grantType == 0 && pkceChallengeEncoding != 0) {
        request.AppendText("&code_verifier=");
        request.AppendEncoded(pkceVerifier);
      }
      request.AppendText("&grant_type=" + (refresh ? "refresh_token" : "authorization_code"));
    }

    // When both Office 365 service settings are present and no resource form variable exists yet,
    // the discovery resource is added so the first token is valid for the discovery call.
    if (!(IsEmpty(office365ServiceCapability) || IsEmpty(office365ServiceApiVersion) || !IsEmpty(GetResource()))) {
      SetResource("https://api.office.com/discovery/");
    }

    // Extra form variables are appended in order. Names are written as given and only values are
    // encoded.
    for (int index = 0; index < formVarNames.GetCount(); index++) {
      request.AppendText("&");
      request.AppendText(formVarNames.Get(index));
      request.AppendText("=");
      request.AppendEncoded(formVarValues.Get(index));
    }

    PostTokenRequest(serverTokenUrl, request.GetText(), true);

    // Discovery runs only after a non-refresh request that returned a token, and only with both
    // service settings set. Discovery calls RequestToken(true), which skips this step, so the two
    // methods do not recurse.
    if (!(refresh || IsEmpty(accessToken) || IsEmpty(office365ServiceCapability) || IsEmpty(office365ServiceApiVersion))) {
      DiscoverOffice365Service();
    }
  }

  private void DiscoverOffice365Service() {
    ErrorCodeException error = null;
    // The current authorization value is saved so the finally block can restore it after the
    // bearer-authenticated discovery call.
    string authorization = this.GetAuthorizationValue();
    string resourceId = null;

    try {
      // The existing connection is closed before the URL and authorization change.
      Disconnect();
      SetAuthorizationValue("Bearer " + PacketUtil.EncodeTextWithMode(3, accessToken));
      SetUrl("https://api.office.com/discovery/v2.0/me/services");
      ExecuteAction(1);
    }
    catch (ErrorCodeException e) {
      error = e;
    }
    finally {
      SetAuthorizationValue(authorization);
    }

    // The body is read even when the call threw. An error with an empty body is rethrown at once;
    // otherwise the body is parsed first and the error is rethrown afterwards.
    string response = HttpResponseReader.GetBodyText(GetResponseBytes());
    if (error != null && IsEmpty(response)) {
      throw error;
    }

    response = response.Trim();
    if (response.StartsWith("{", StringComparison.Ordinal)) {
      responseJson.Reset();
      responseJson.SetBuildTree(true);
      responseJson.SetStrict(true);
      responseJson.Parse(response);
      string path = "/json/value";
      if (responseJson.PathExists(path)) {
        responseJson.SelectPath(path);
        int count = responseJson.GetChildCount();
        // JSON array paths here are 1-based: item 1 is "/json/value/[1]". The first item whose
        // capability and API version both match, ignoring case, is used.
        for (int index = 1; index <= count; index++) {
          string itemPath = path + "/[" + index + "]";
          responseJson.SelectPath(itemPath);
          // GetJsonValue reads paths relative to the selected item.
          string capability = GetJsonValue("capability");
          string apiVersion = GetJsonValue("serviceApiVersion");
          if (PacketUtil.SameIgnoreCase(capability, office365ServiceCapability) && PacketUtil.SameIgnoreCase(apiVersion, office365ServiceApiVersion)) {
            office365ServiceEndpoint = GetJsonValue("serviceEndpointUri");
            resourceId = GetJsonValue("serviceResourceId");
            break;
          }
        }
      }
    }
    else {
      throw new ErrorCodeException(811, "Unexpected response: " + response);
    }

    if (error != null) {
      throw error;
    }

    // The service's resource id becomes the resource form variable, and a refresh-token request
    // then gets a token for that service. If no item matched, error 812 is thrown.
    if (!IsEmpty(resourceId)) {
      SetResource(resourceId);
      RequestToken(true);
    }
    else {
      throw new ErrorCodeException(812, "An Office 365 service matching the specified capability and API version could not be found.");
    }
  }

  private string GetJsonValue(string path) {
    // The path is relative to the current selection. Selecting ".." afterwards returns to the same
    // item, so the next call also starts from it; a missing path returns "" and moves nothing.
    string value = "";
    if (responseJson.PathExists(path)) {
      responseJson.SelectPath(path);
      value = responseJson.GetText();
      responseJson.SelectPath("..");
    }
    return value;
  }

  private void PostTokenRequest(string url, string body, bool checkError) {
    ErrorCodeException error = null;
    try {
      // The body is sent as UTF-8 form data to the given URL.
      SetPostData(PacketUtil.ToUtf8Bytes(body));
      SetContentType("application/x-www-form-urlencoded");
      SetUrl(url);
      ExecuteAction(2);
    }
    catch (ErrorCodeException e) {
      error = e;
    }

    string response = HttpResponseReader.GetBodyText(GetResponseBytes());
    if (error != null && IsEmpty(response)) {
      throw error;
    }

    // Clearing also drops the request entries that BuildAuthorizationUrl added. The next URL build
    // therefore starts fresh, and the next code challenge is generated anew.
    parameters.Clear();
    response = response.Trim();
    // A body that does not start with "{" throws 811 even when checkError is false, so device
    // polling also stops on a non-JSON reply.
    if (response.StartsWith("{", StringComparison.Ordinal)) {
      responseJson.Reset();
      responseJson.SetBuildTree(true);
      responseJson.SetStrict(true);
      responseJson.Parse(response);
      responseJson.SelectPath("/");
      // Only the top-level members become response entries, each with its name and text as given.
      JsonNode node = responseJson.Current.GetFirstChild();
      while (node != null) {
        parameters.Add(new FormParameter(node.GetName(), node.GetText(), false));
        node = node.GetNext();
      }
    }
    else {
      throw new ErrorCodeException(811, "Unexpected response: " + response);
    }

    for (int index = 0; index < parameters.Count; index++) {
      FormParameter param = (FormParameter)parameters[index];
      if (param.IsRequest()) {
        continue;
      }
      string name = param.GetName().ToLower(CultureInfo.InvariantCulture);
      // Names are matched after lowercasing. A response that lacks a field leaves the matching
      // stored value unchanged.
      if (name.Equals("access_token")) {
        SetAccessToken(param.GetValue());
        // An access token with three dot-separated parts and a base64 middle part is treated as a
        // JWT, and its payload is decoded for the JWTX settings.
        string[] parts = PacketUtil.SplitOn(accessToken, ".");
        if (parts.Length == 3 && PacketUtil.IsBase64Text(PacketUtil.ToBytes(parts[1]))) {
          // Missing base64 padding is restored from the length: a length of 10 (10 mod 4 = 2) gets
          // "==", 11 gets "=", and a multiple of 4 is left unchanged.
          if (parts[1].Length % 4 == 2) {
            parts[1] = parts[1] + "==";
          }
          else if (parts[1].Length % 4 == 3) {
            parts[1] = parts[1] + "=";
          }
          try {
            jwtPayload = PacketUtil.Utf8String(PacketUtil.DecodeBase64(parts[1]));
          }
          catch (Exception) {
            // If decoding fails, continue skips the payload parse. The access token is already
            // stored, so the response stays usable.
            continue;
          }
          jwtPayloadJson.Reset();
          jwtPayloadJson.SetBuildTree(true);
          jwtPayloadJson.SetStrict(true);
          jwtPayloadJson.Parse(jwtPayload);
        }
      }
      else if (name.Equals("refresh_token")) {
        SetRefreshToken(param.GetValue());
      }
      else if (name.Equals("token_type")) {
        SetTokenType(param.GetValue());
      }
      else if (name.Equals("expires_in")) {
        SetExpiresIn(param.GetValue());
      }
    }

    // With the check on, a held transport error throws first, and then any "error" field throws
    // 811. Only grant type 4 adds error_description to the message.
    if (checkError) {
      if (error != null) {
        throw error;
      }
      string errorCode = GetResponseParam("error");
      if (!IsEmpty(errorCode)) {
        if (grantType == 4) {
          string description = GetResponseParam("error_description");
          throw new ErrorCodeException(811, "Error: " + errorCode + (description.Length > 0 ? ", description: " + description : ""));
        }
        throw new ErrorCodeException(811, "Error: " + errorCode);
      }
    }
  }

  private void AuthorizeInBrowser(bool codeSupplied, bool forceServer) {
    // AllowLaunchBrowser false refuses the flow with 816 before any server or URL work.
    if (!GetAllowLaunchBrowser()) {
      throw new ErrorCodeException(816, "AllowLaunchBrowser is false, launch browser failed.");
    }

    if (IsEmpty(returnUrl) || forceServer) {
      if (!((ListenerBase)EmbeddedServer).IsListening()) {
        StartWebServer();
      }
      if (IsEmpty(returnUrl)) {
        returnUrl = (IsSecureServer() ? "https" : "http") + "://" + webServerHost + ":" + EmbeddedServer.GetLocalPort();
      }
    }

    // When buildAuthorizationUrl is false, a URL supplied through the AuthorizationURL setting or
    // by RequestAdminConsent is used as is. The flag is set back to true so only one call is
    // affected.
    if (buildAuthorizationUrl) {
      authorizationUrl = BuildAuthorizationUrl();
    }
    buildAuthorizationUrl = true;

    // Single-element arrays let LaunchBrowser handlers replace both the URL and the command.
    // Profile 3 starts with an empty command, so nothing launches unless a handler supplies one.
    string[] command = new string[1];
    command[0] = GetBrowserCommand();
    if (clientProfile == 3) {
      command[0] = "";
    }
    string[] url = new string[1];
    url[0] = authorizationUrl;
    RaiseLaunchBrowser(url, command);
    authorizationUrl = url[0];

    // An empty command after the event skips launching, for example when the application opens the
    // URL itself.
    if (!IsEmpty(command[0])) {
      LogInfo("Launching a browser with the authorization URL: " + authorizationUrl);
      LaunchBrowser(command[0], authorizationUrl, true, createNoWindow);
    }

    // While the server listens, the loop pumps events until HandleRedirectRequest stops the
    // server, Interrupt cancels, or the timeout passes. BrowserResponseTimeout is in seconds: 120
    // puts the deadline MillisecondsPerSecond × 120 milliseconds ahead.
    if (((ListenerBase)EmbeddedServer).IsListening()) {
      EmbeddedServer.SetRunning(true);
      if (browserResponseTimeout > 0) {
        browserDeadline = SystemClock.CurrentTimeMillis() + browserResponseTimeout * MillisecondsPerSecond;
      }
      while (EmbeddedServer.IsRunning() && !cancelled) {
        DoEvents();
        EmbeddedServer.DoEvents();
        if (cancelled) {
          EmbeddedServer.SetRunning(false);
        }
        // A timeout stops the server even when ReUseWebServer is set, then throws 201.
        if (browserResponseTimeout > 0 && SystemClock.CurrentTimeMillis() > browserDeadline) {
          EmbeddedServer.SetRunning(false);
          StopWebServer();
          throw new ErrorCodeException(201, "Timeout.");
        }
      }
      // With ReUseWebServer set, the server stays up for the next flow.
      if (!reuseWebServer) {
        StopWebServer();
      }
    }
    else if (!codeSupplied) {
      throw new ErrorCodeException(809, "The AuthorizationCode property must be set before calling this method.");
    }
  }

  private void GetTokenWithBrowser() {
    // An existing access token is reused with no network call. The browser opens only when no code
    // is known, and the code is then exchanged.
    if (IsEmpty(accessToken)) {
      if (IsEmpty(authorizationCode)) {
        AuthorizeInBrowser(false, false);
      }
      RequestToken(false);
    }
  }

  private void GetTokenWithoutBrowser() {
    if (IsEmpty(accessToken)) {
      if (IsEmpty(authorizationCode)) {
        // The URL is still built so the application can read it and have the user authorize. Then
        // 809 is thrown until an authorization code is supplied on a later call.
        if (buildAuthorizationUrl) {
          authorizationUrl = BuildAuthorizationUrl();
        }
        buildAuthorizationUrl = true;
        throw new ErrorCodeException(809, "The AuthorizationCode property must be set before calling this method.");
      }
      RequestToken(false);
    }
  }

  private void GetTokenWithJwt() {
    if (IsEmpty(accessToken)) {
      // A new assertion is signed for each token request, so its iat and exp follow the current
      // time.
      jwtAssertion = BuildJwt();
      RequestToken(false);
    }
  }

  private string BuildJwt() {
    string issuer = jwtIssuer;
    string subject = jwtSubject;
    // For provider 1, an empty issuer or subject falls back to the client id.
    if (jwtServiceProvider == 1) {
      if (PacketUtil.HasNoText(issuer)) {
        issuer = clientId;
      }
      if (PacketUtil.HasNoText(subject)) {
        subject = clientId;
      }
    }

    string jwt = "";
    CharBuffer buffer = new CharBuffer();
    // The header holds typ and alg. For provider 1 it also holds x5t, the base64 SHA-1 of the
    // certificate's encoded form, which is loaded from the same store used for signing.
    BeginJson(buffer);
    AppendJsonField("typ", "JWT", buffer);
    AppendJsonField("alg", jwtAlgorithm, buffer);
    if (jwtServiceProvider == 1) {
      Certificate certificate = new Certificate(jwtCertStoreType, jwtCertStore, jwtCertStorePassword, jwtCertSubject);
      AppendJsonField("x5t", PacketUtil.ToBase64String(PacketUtil.Sha1(certificate.GetEncoded())), buffer);
    }
    EndJson(buffer);
    jwt = PacketUtil.EncodeTextWithMode(14, buffer.GetText());

    // Times are in whole seconds. exp is iat plus JWTValidityTime: iat 1000 with validity 3600
    // gives exp 4600. Empty claims such as an unset scope or subject are omitted by
    // AppendJsonField.
    long now = FileTimeValue.Now().GetMilliseconds() / 1000L;
    buffer = new CharBuffer();
    BeginJson(buffer);
    AppendJsonField("iss", issuer, buffer);
    AppendJsonField("scope", authorizationScope, buffer);
    AppendJsonField("aud", jwtAudience, buffer);
    AppendJsonField("iat", now, buffer);
    AppendJsonField("exp", now + jwtValidityTime, buffer);
    AppendJsonField("sub", subject, buffer);
    EndJson(buffer);
    jwt = jwt + "." + PacketUtil.EncodeTextWithMode(14, buffer.GetText());

    // The algorithm is checked after both parts are built but before signing. Only RS256 is
    // accepted, ignoring case, and anything else throws 814.
    if (IsEmpty(jwtAlgorithm) || !PacketUtil.SameIgnoreCase(jwtAlgorithm, "RS256")) {
      throw new ErrorCodeException(814, "Invalid JWT signature algorithm.");
    }
    // The signature covers the "header.claims" text, and the encoded signature is appended as the
    // third part.
    jwt = jwt + "." + PacketUtil.Utf8String(PacketUtil.EncodeWithMode(14, SignJwt(jwt, jwtCertStoreType, jwtCertStore, jwtCertStorePassword, jwtCertSubject)));
    return jwt;
  }

  private void GetTokenImplicit() {
    // As in the other flows, an existing token ends the call at once.
    if (!IsEmpty(accessToken)) {
      return;
    }

    if (!GetAllowLaunchBrowser()) {
      throw new ErrorCodeException(816, "AllowLaunchBrowser is false, launch browser failed.");
    }

    // Unlike AuthorizeInBrowser, there is no force option: a return URL that is already set is
    // used as is, and no server is started for it.
    if (IsEmpty(returnUrl)) {
      if (!((ListenerBase)EmbeddedServer).IsListening()) {
        StartWebServer();
      }
      returnUrl = (IsSecureServer() ? "https" : "http") + "://" + webServerHost + ":" + EmbeddedServer.GetLocalPort();
    }

    if (buildAuthorizationUrl) {
      authorizationUrl = BuildAuthorizationUrl();
    }
    buildAuthorizationUrl = true;

    string[] command = new string[1];
    command[0] = GetBrowserCommand();
    if (clientProfile == 3) {
      command[0] = "";
    }
    string[] url = new string[1];
    url[0] = authorizationUrl;
    RaiseLaunchBrowser(url, command);
    authorizationUrl = url[0];

    if (!IsEmpty(command[0])) {
      LogInfo("Launching a browser with the authorization URL: " + authorizationUrl);
      // The browser is launched without waiting. The token comes back through the implicit branch
      // of HandleRedirectRequest, and no token request follows.
      LaunchBrowser(command[0], authorizationUrl, false, createNoWindow);
    }

    // If nothing is listening, the method returns silently and leaves GetBearerHeader to report
    // the missing token.
    if (((ListenerBase)EmbeddedServer).IsListening()) {
      EmbeddedServer.SetRunning(true);
      if (browserResponseTimeout > 0) {
        browserDeadline = SystemClock.CurrentTimeMillis() + browserResponseTimeout * MillisecondsPerSecond;
      }
      while (EmbeddedServer.IsRunning() && !cancelled) {
        DoEvents();
        EmbeddedServer.DoEvents();
        if (cancelled) {
          EmbeddedServer.SetRunning(false);
        }
        if (browserResponseTimeout > 0 && SystemClock.CurrentTimeMillis() > browserDeadline) {
          EmbeddedServer.SetRunning(false);
          StopWebServer();
          throw new ErrorCodeException(201, "Timeout.");
        }
      }
      if (!reuseWebServer) {
        StopWebServer();
      }
    }
  }

  private void GetTokenWithPassword() {
    CharBuffer request = new CharBuffer();
    request.AppendText("grant_type=password");
    // With a username set, the client id is sent separately and the username is sent as username.
    // Without one, the client id stands in as the username. The password is always the client
    // secret.
    if (username.Length > 0) {
      request.AppendText("&client_id=");
      request.AppendEncoded(clientId);
      request.AppendText("&username=");
      request.AppendEncoded(username);
    }
    else {
      request.AppendText("&username=");
      request.AppendEncoded(clientId);
    }

    request.AppendText("&password=");
    request.AppendEncoded(clientSecret);

    if (authorizationScope.Length > 0) {
      request.AppendText("&scope=");
      request.AppendEncoded(authorizationScope);
    }

    for (int index = 0; index < formVarNames.GetCount(); index++) {
      request.AppendText("&");
      request.AppendText(formVarNames.Get(index));
      request.AppendText("=");
      request.AppendEncoded(formVarValues.Get(index));
    }

    // The same credentials are also set for HTTP authentication during the post. The finally block
    // clears them even when the request fails.
    try {
      SetUser(username.Length > 0 ? username : clientId);
      SetPassword(clientSecret);
      PostTokenRequest(serverTokenUrl, request.GetText(), true);
    }
    finally {
      SetUser("");
      SetPassword("");
    }
  }

  private void GetTokenWithClientCredentials() {
    CharBuffer request = new CharBuffer();
    request.AppendText("grant_type=client_credentials");
    if (authorizationScope.Length > 0) {
      request.AppendText("&scope=");
      request.AppendEncoded(authorizationScope);
    }

    for (int index = 0; index < formVarNames.GetCount(); index++) {
      request.AppendText("&");
      request.AppendText(formVarNames.Get(index));
      request.AppendText("=");
      request.AppendEncoded(formVarValues.Get(index));
    }

    try {
      // The client credentials go either in the body, after the form variables, or as HTTP
      // authentication. Either way the HTTP credentials are cleared afterwards.
      if (includeClientCredsInBody) {
        request.AppendText("&client_id=");
        request.AppendEncoded(clientId);
        request.AppendText("&client_secret=");
        request.AppendEncoded(clientSecret);
      }
      else {
        SetUser(clientId);
        SetPassword(clientSecret);
      }
      PostTokenRequest(serverTokenUrl, request.GetText(), true);
    }
    finally {
      SetUser("");
      SetPassword("");
    }
  }

  private void RequestAdminConsent() {
    // The URL is built here, before AuthorizeInBrowser runs. Setting buildAuthorizationUrl to
    // false makes AuthorizeInBrowser use this URL instead of building its own.
    authorizationUrl = BuildAuthorizationUrl();
    bool savedFlag = buildAuthorizationUrl;
    try {
      buildAuthorizationUrl = false;
      // The server is forced on so the consent redirect reaches HandleRedirectRequest. The finally
      // block restores the flag that AuthorizeInBrowser set to true.
      AuthorizeInBrowser(false, true);
    }
    finally {
      buildAuthorizationUrl = savedFlag;
    }
    // A redirect without a tenant, for example after a state mismatch or a refused consent, throws
    // 812.
    if (adminConsentTenant.Length == 0) {
      throw new ErrorCodeException(812, "Failed to get tenant");
    }
  }

  private static byte[] SignJwt(string data, int storeType, string store, string password, string subject) {
    byte[] signature = null;
    try {
      // The certificate is loaded from the given store, and its RSA key signs the UTF-8 bytes of
      // data with SHA-256. Any failure is wrapped as 815 and keeps the inner message.
      Certificate certificate = new Certificate(storeType, store, password, subject);
      signature = CryptoHelpers.SignData(CertificateChecker.GetRsaSigningKey(certificate), PacketUtil.ToUtf8Bytes(data), "sha256");
    }
    catch (Exception e) {
      throw new ErrorCodeException(e, 815, "The JWT signature operation failed: " + ErrorCodeException.MessageOf(e));
    }
    return signature;
  }

  private static void AppendJsonField(string name, object value, CharBuffer buffer) {
    // Null values and empty strings are skipped entirely. Strings are quoted, and other values
    // such as the long claims are written unquoted through ToString; for example, ("iat", 42L)
    // writes "iat":42 followed by a comma.
    if (value == null || (value is string && "".Equals(value))) {
      return;
    }

    buffer.Append("\"").Append(name).Append("\":");
    if (value is string) {
      buffer.Append("\"");
    }
    buffer.Append(EscapeJson(value == null ? "" : value.ToString()));
    if (value is string) {
      buffer.Append("\"");
    }
    buffer.Append(",");
  }

  private static void BeginJson(CharBuffer buffer) {
    buffer.Append("{");
  }

  private static void EndJson(CharBuffer buffer) {
    // Only one trailing comma is removed. A header with fields such as {"typ":"JWT", becomes
    // {"typ":"JWT"}, and a bare "{" becomes "{}".
    if (buffer.GetLength() > 0 && buffer.CharAt(buffer.GetLength() - 1) == ',') {
      buffer.SetLength(buffer.GetLength() - 1);
    }
    buffer.Append("}");
  }

  private static string EscapeJson(string text) {
    StringBuilder result = new StringBuilder();
    // Quotes, backslashes, forward slashes and the five common control characters are escaped.
    // Every other character, including other control characters, is copied unchanged.
    for (int index = 0; index < text.Length; index++) {
      char current = text[index];
      if (current == '"') {
        result.Append("\\\"");
      } else if (current == '\n') {
        result.Append("\\n");
      } else if (current == '\r') {
        result.Append("\\r");
      } else if (current == '\t') {
        result.Append("\\t");
      } else if (current == '\b') {
        result.Append("\\b");
      } else if (current == '\f') {
        result.Append("\\f");
      } else if (current == '/') {
        result.Append("\\/");
      } else if (current == '\\') {
        result.Append("\\\\");
      } else {
        result.Append(current);
      }
    }
    return result.ToString();
  }

  private static string ReadJsonValue(JsonReader json, string path) {
    try {
      // A successful lookup leaves the reader on that path. Callers pass absolute paths, so the
      // next call selects again from the root.
      if (json.PathExists(path)) {
        json.SelectPath(path);
        return json.GetText();
      }
    }
    catch (Exception) {
    }
    return "";
  }

  private string GetJwtSignatureAlgorithm() {
    // The short form is stored and the long form is reported. Setting either "RS256" or
    // "RSA-SHA256" stores "RS256", and any other value passes through unchanged in both
    // directions.
    if (EqualsIgnoreCase(jwtAlgorithm, "RS256")) {
      return "RSA-SHA256";
    }
    return jwtAlgorithm;
  }

  private void SetJwtSignatureAlgorithm(string value) {
    if (EqualsIgnoreCase(value, "RSA-SHA256")) {
      jwtAlgorithm = "RS256";
    } else {
      jwtAlgorithm = value;
    }
  }

  private void GetTokenWithDeviceCode() {
    if (IsEmpty(accessToken)) {
      // The first call builds the URL, which for profile 2 requests the device code and stores it
      // in authorizationCode. It then throws 809 so the application can show the verification URL
      // and DeviceUserCode. The next call polls.
      if (IsEmpty(authorizationCode)) {
        authorizationUrl = BuildAuthorizationUrl();
        throw new ErrorCodeException(809, "DeviceUserCode must be set before calling this method.");
      }
      PollDeviceToken();
    }
  }

  private void SetResource(string value) {
    // The names and values lists stay aligned by index: an existing "resource" entry is updated in
    // place, otherwise both lists get a new entry.
    int index = formVarNames.IndexOf("resource");
    if (index > -1) {
      formVarValues.Set(index, value);
    } else {
      formVarNames.Add("resource");
      formVarValues.Add(value);
    }
  }

  private string GetResource() {
    int index = formVarNames.IndexOf("resource");
    if (index > -1) {
      return formVarValues.Get(index);
    }
    return "";
  }

  private string CreateCodeChallenge() {
    // 32 random bytes give 44 base64 characters ending in one "=". Cutting at the first "=" and
    // swapping + and / gives a 43-character base64url verifier. Each call replaces pkceVerifier.
    pkceVerifier = PacketUtil.ToBase64String(CryptoHelpers.GenerateRandomBytes(32));
    pkceVerifier = PacketUtil.SplitOn(pkceVerifier, "=")[0];
    pkceVerifier = pkceVerifier.Replace("+", "-");
    pkceVerifier = pkceVerifier.Replace("/", "_");

    string challenge;
    // Encoding 1 sends the verifier itself as the challenge, encoding 2 sends the base64url
    // SHA-256 of its UTF-8 bytes, and any other value sends "". If hashing fails, the challenge
    // stays "".
    if (pkceChallengeEncoding == 1) {
      challenge = pkceVerifier;
    } else if (pkceChallengeEncoding == 2) {
      string hash = "";
      try {
        byte[] digest = CryptoHelpers.ComputeHashOfBytes("SHA256", PacketUtil.ToUtf8Bytes(pkceVerifier));
        hash = PacketUtil.ToBase64String(digest);
        hash = PacketUtil.SplitOn(hash, "=")[0].Replace("+", "-").Replace("/", "_");
      }
      catch (Exception) {
      }
      challenge = hash;
    }
    else {
      challenge = "";
    }
    return challenge;
  }

  public string GetBearerHeader() {
    // Clearing cancelled first means an Interrupt from an earlier call does not stop this one.
    cancelled = false;

    // A stored refresh token takes precedence over every flow: the method only refreshes.
    if (IsEmpty(refreshToken)) {
      switch (clientProfile) {
      case 0:
      case 3:
        switch (grantType) {
        case 1:
          GetTokenImplicit();
          break;
        case 2:
          GetTokenWithPassword();
          break;
        case 3:
          GetTokenWithClientCredentials();
          break;
        case 4:
          RequestAdminConsent();
          // Admin consent returns "" without the token checks below. Its results are read through
          // the Microsoft365AdminConsent settings.
          return "";
        default:
          GetTokenWithBrowser();
          break;
        }
        break;

      case 1:
        GetTokenWithoutBrowser();
        break;

      case 2:
        GetTokenWithDeviceCode();
        break;

      case 4:
        GetTokenWithJwt();
        break;
      }
    } else {
      RequestToken(true);
    }

    // A profile outside 0 through 4 runs nothing and ends here with 801, because complete stays
    // true from ResetFlowState.
    if (IsComplete() && IsEmpty(accessToken)) {
      throw new ErrorCodeException(801, "The server did not return an access token.");
    }
    // A MAC token type reported by the server throws 806, even though the access token was already
    // stored.
    if (tokenType != 0) {
      throw new ErrorCodeException(806, "Unsupported token type. Only the Bearer token type is allowed.");
    }

    // EncodeBearerToken chooses whether the token is encoded before it is placed after "Bearer ".
    return "Bearer " + (encodeBearerToken ? PacketUtil.EncodeTextWithMode(3, accessToken) : accessToken);
  }

  public string BuildAuthorizationUrl() {
    if (IsEmpty(clientId)) {
      throw new ErrorCodeException(803, "The ClientId property must be set before calling this method.");
    }

    CharBuffer url = new CharBuffer();
    string result;
    // Grant type 4 ignores ServerAuthURL and uses a fixed admin-consent endpoint with client_id,
    // redirect_uri and state.
    if (grantType == 4) {
      url.SetText("https://login.microsoftonline.com/common/adminconsent?");
      AddRequestParam("client_id", clientId);
      AddRequestParam("redirect_uri", returnUrl);
      AddRequestParam("state", state);
      for (int index = 0; index < parameters.Count; index++) {
        FormParameter param = (FormParameter)parameters[index];
        if (param.IsRequest()) {
          url.AppendEncoded(param.GetName());
          url.AppendChar('=');
          url.AppendEncoded(param.GetValue());
          url.AppendChar('&');
        }
      }
      // The last "&" is trimmed. client_id is always present, so there is at least one entry to
      // trim after.
      url.SetLength(url.GetLength() - 1);
      result = url.GetText();
    } else {
      if (IsEmpty(serverAuthUrl)) {
        throw new ErrorCodeException(802, "The ServerAuthURL property must be set before calling this method.");
      }

      // Profile 2 makes a network call: the device-code request runs here and its verification URL
      // is returned. Some servers name it verification_url and others verification_uri.
      if (clientProfile == 2) {
        RequestDeviceCode();
        if (PacketUtil.HasNoText(GetResponseParam("verification_url"))) {
          result = GetResponseParam("verification_uri");
        } else {
          result = GetResponseParam("verification_url");
        }
      } else {
        url.SetText(serverAuthUrl);
        // "&" is used when the configured URL already has a query string, "?" otherwise.
        url.AppendChar(serverAuthUrl.IndexOf("?", StringComparison.Ordinal) < 0 ? '?' : '&');
        AddRequestParam("client_id", clientId);

        // Without an explicit ResponseType, the implicit flow asks for "token" and all others for
        // "code".
        if (PacketUtil.HasNoText(responseType)) {
          AddRequestParam("response_type", IsFlow(1) ? "token" : "code");
        }
        else {
          AddRequestParam("response_type", responseType);
        }

        AddRequestParam("redirect_uri", returnUrl);
        AddRequestParam("scope", authorizationScope);
        AddRequestParam("state", state);
        // A challenge is created only when none is in the list yet. Rebuilding before a response
        // clears the list keeps the same challenge and verifier pair. code_challenge_method is
        // sent only for encoding 2.
        if (grantType == 0 && pkceChallengeEncoding != 0 && FindParam("code_challenge", true) < 0) {
          AddRequestParam("code_challenge", CreateCodeChallenge());
          if (pkceChallengeEncoding == 2) {
            AddRequestParam("code_challenge_method", "S256");
          }
        }

        // Every request entry is appended as encoded name=value&, including entries the
        // application added earlier.
        for (int index = 0; index < parameters.Count; index++) {
          FormParameter param = (FormParameter)parameters[index];
          if (param.IsRequest()) {
            url.AppendEncoded(param.GetName());
            url.AppendChar('=');
            url.AppendEncoded(param.GetValue());
            url.AppendChar('&');
          }
        }
        url.SetLength(url.GetLength() - 1);
        result = url.GetText();
      }
    }
    return result;
  }

  public bool GetAllowLaunchBrowser() {
    return allowLaunchBrowser;
  }

  public void ReceiveBulkEvent(int eventId, string first, string second, string third, string fourth, string fifth, string[] names, string[] values, long[] sizes, long[] offsets) {
  }

  public void ReceiveSingleEvent(int eventId, string first, string second, string third, string fourth, string fifth, string sixth, string seventh, long size, long offset) {
  }

  /// <summary>
  /// Starts the embedded web server.
  /// </summary>
  public void StartWebServer() {
    // The server starts on webServerHost at the port the embedded server reports.
    EmbeddedServer.StartServer(webServerHost, GetServerPort());
  }

  /// <summary>
  /// Closes the embedded web server.
  /// </summary>
  public void StopWebServer() {
    EmbeddedServer.StopServer();
  }

  /// <summary>
  /// Resets the state of the component.
  /// </summary>
  public override void ResetFlow() {
    // The OAuth fields are reset first, then the post data is emptied before the base class runs
    // its own reset action.
    ResetFlowState();
    SetPostData(ConnectionBase.EmptyBytes);
    base.ExecuteAction(4);
  }

  /// <summary>
  /// Interrupts the current method.
  /// </summary>
  public override void Interrupt() {
    // cancelled is set before the base interrupt so that the wait loops in this class exit on
    // their next pass.
    cancelled = true;
    base.Interrupt();
  }

  /// <summary>
  /// Validates the access token against the token info service and collects the returned fields.
  /// </summary>
  public void ValidateAccessToken() {
    // Old fields are cleared first, so a failed call leaves no stale results.
    tokenInfoFieldValues.Clear();
    tokenInfoFieldNames.Clear();
    ErrorCodeException error = null;

    try {
      SetPostData(ConnectionBase.EmptyBytes);
      // The current access token is appended to the token info URL as a query value.
      SetUrl(tokenInfoUrl + "?access_token=" + GetAccessToken());
      ExecuteAction(1);
    }
    catch (ErrorCodeException e) {
      error = e;
    }

    // As in PostTokenRequest, a failed call with an empty body rethrows at once. Otherwise the
    // body is parsed so the server's error text can be reported.
    string response = HttpResponseReader.GetBodyText(GetResponseBytes());
    if (error != null && IsEmpty(response)) {
      throw error;
    }

    string errorText = "";
    response = response.Trim();
    if (response.StartsWith("{", StringComparison.Ordinal)) {
      responseJson.Reset();
      responseJson.SetBuildTree(true);
      responseJson.SetStrict(true);
      responseJson.Parse(response);
      responseJson.SelectPath("/");
      JsonNode node = responseJson.Current.GetFirstChild();
      while (node != null) {
        // Every top-level field is stored with its name lowercased. The value of "error" is also
        // kept as the message for a failed call.
        string name = node.GetName().ToLower(CultureInfo.InvariantCulture);
        string value = node.GetText();
        if (name.Equals("error")) {
          errorText = value;
        }
        tokenInfoFieldNames.Add(name);
        tokenInfoFieldValues.Add(value);
        node = node.GetNext();
      }
    }
    else {
      throw new ErrorCodeException(811, "Unexpected response: " + response);
    }

    if (error != null) {
      // A transport error is rethrown with its own code and the server's error text, which is
      // empty if no "error" field came back.
      throw new ErrorCodeException(error.GetErrorCode(), errorText);
    }
  }

  protected internal override string ApplyOption(ConfigRequest setting) {
    // Each branch returns the value for a get request and stores it for a set request, then ends
    // with "". Names that are matched together with IsGetRequest(), such as DeviceUserCode, skip
    // their branch on a set request and reach the base class. Unknown names also go to the base
    // class.
    int index;

    if (setting.NameEquals("AuthorizationURL")) {
      if (setting.IsGetRequest()) {
        return authorizationUrl;
      }
      authorizationUrl = setting.GetValueText();
      // A non-empty URL disables URL building for the next browser flow; an empty value turns it
      // back on.
      buildAuthorizationUrl = IsEmpty(authorizationUrl);
    }
    else if (setting.NameEquals("WebServerHost")) {
      if (setting.IsGetRequest()) {
        return webServerHost;
      }
      webServerHost = setting.GetValueText();
    }
    else if (setting.NameEquals("ReUseWebServer")) {
      if (setting.IsGetRequest()) {
        return reuseWebServer.ToString();
      }
      reuseWebServer = setting.ParseBool();
    }
    else if (setting.NameEquals("AuthorizationTokenType")) {
      if (setting.IsGetRequest()) {
        return GetTokenType();
      }
      SetTokenType(setting.GetValueText());
    }
    else if (setting.NameEquals("WebServerResponse")) {
      if (setting.IsGetRequest()) {
        return GetSuccessPage();
      }
      SetSuccessPage(setting.GetValueText());
    }
    else if (setting.NameEquals("WebServerFailedResponse")) {
      if (setting.IsGetRequest()) {
        return GetFailurePage();
      }
      SetFailurePage(setting.GetValueText());
    }
    else if (setting.NameEquals("PollingInterval")) {
      if (setting.IsGetRequest()) {
        return pollingInterval.ToString();
      }
      pollingInterval = setting.ParseInt();
    }
    else if (setting.NameEquals("BrowserResponseTimeout")) {
      if (setting.IsGetRequest()) {
        return browserResponseTimeout.ToString();
      }
      browserResponseTimeout = setting.ParseInt();
    }
    else if (setting.NameEquals("DeviceUserCode") && setting.IsGetRequest()) {
      // The user code comes from the last device-code response, so it is available after
      // BuildAuthorizationUrl runs for profile 2.
      return GetResponseParam("user_code");
    }
    else if (setting.NameEquals("TokenInfoURL")) {
      if (setting.IsGetRequest()) {
        return tokenInfoUrl ?? "";
      }
      tokenInfoUrl = setting.GetValueText();
    }
    else if (setting.NameEquals("ValidateToken")) {
      // Validation runs for both get and set requests, and the result is "".
      ValidateAccessToken();
    }
    else if (setting.NameEquals("TokenInfoFieldCount")) {
      if (setting.IsGetRequest()) {
        return tokenInfoFieldNames.Count.ToString();
      }
    }
    else if (setting.NameEquals("TokenInfoFieldName")) {
      if (setting.IsGetRequest()) {
        // The fields are indexed in the order the server returned them.
        return string.Concat(tokenInfoFieldNames[setting.ParseIndex()]);
      }
    }
    else if (setting.NameEquals("TokenInfoFieldValue")) {
      if (setting.IsGetRequest()) {
        return string.Concat(tokenInfoFieldValues[setting.ParseIndex()]);
      }
    }
    else if (setting.NameEquals("JWTCertStoreType")) {
      if (setting.IsGetRequest()) {
        return jwtCertStoreType.ToString();
      }
      jwtCertStoreType = setting.ParseInt();
    }
    else if (setting.NameEquals("JWTCertStore")) {
      if (setting.IsGetRequest()) {
        return jwtCertStore;
      }
      jwtCertStore = setting.GetValueText();
    }
    else if (setting.NameEquals("JWTCertStorePassword")) {
      if (setting.IsGetRequest()) {
        return jwtCertStorePassword;
      }
      jwtCertStorePassword = setting.GetValueText();
    }
    else if (setting.NameEquals("JWTCertSubject")) {
      if (setting.IsGetRequest()) {
        return jwtCertSubject;
      }
      jwtCertSubject = setting.GetValueText();
    }
    else if (setting.NameEquals("JWTIssuer")) {
      if (setting.IsGetRequest()) {
        return jwtIssuer;
      }
      jwtIssuer = setting.GetValueText();
    }
    else if (setting.NameEquals("JWTAudience")) {
      if (setting.IsGetRequest()) {
        return jwtAudience;
      }
      jwtAudience = setting.GetValueText();
    }
    else if (setting.NameEquals("JWTSubject")) {
      if (setting.IsGetRequest()) {
        return jwtSubject;
      }
      jwtSubject = setting.GetValueText();
    }
    else if (setting.NameEquals("JWTSignatureAlgorithm")) {
      if (setting.IsGetRequest()) {
        return GetJwtSignatureAlgorithm();
      }
      SetJwtSignatureAlgorithm(setting.GetValueText());
    }
    else if (setting.NameEquals("JWTValidityTime")) {
      if (setting.IsGetRequest()) {
        return jwtValidityTime.ToString();
      }
      jwtValidityTime = setting.ParseInt();
    }
    else if (setting.NameEquals("")) {
      if (setting.IsGetRequest()) {
        return GetServiceAccountKey();
      }
      SetServiceAccountKey(setting.GetValueText());
    }
    else if (setting.NameEquals("JWTServiceProvider")) {
      if (setting.IsGetRequest()) {
        return jwtServiceProvider.ToString();
      }
      jwtServiceProvider = setting.ParseInt();
    }
    else if (setting.NameEquals("JWTPayload")) {
      if (setting.IsGetRequest()) {
        return jwtPayload;
      }
    }
    else if (setting.NameEquals("JWTXPath")) {
      if (setting.IsGetRequest()) {
        return jwtPayloadJson.GetPath();
      }
      // Setting the path moves the cursor in the decoded access-token payload. The other JWTX
      // settings then read from that position.
      jwtPayloadJson.SelectPath(setting.GetValueText());
    }
    else if (setting.NameEquals("JWTXText")) {
      if (setting.IsGetRequest()) {
        return jwtPayloadJson.GetText();
      }
    }
    else if (setting.NameEquals("JWTXChildCount")) {
      if (setting.IsGetRequest()) {
        return jwtPayloadJson.GetChildCount().ToString();
      }
    }
    else if (setting.NameEquals("JWTXChildName")) {
      if (setting.IsGetRequest()) {
        index = setting.ParseIndex();
        // An index outside the child range falls through and returns "".
        if (index >= 0 && index < jwtPayloadJson.GetChildCount()) {
          return ((JsonNode)jwtPayloadJson.GetChildren()[index]).GetName();
        }
      }
    }
    else if (setting.NameEquals("JWTXChildXText")) {
      if (setting.IsGetRequest()) {
        index = setting.ParseIndex();
        if (index >= 0 && index < jwtPayloadJson.GetChildCount()) {
          return ((JsonNode)jwtPayloadJson.GetChildren()[index]).GetText();
        }
      }
    }
    else if (setting.NameEquals("JWTXElement")) {
      if (setting.IsGetRequest()) {
        return jwtPayloadJson.GetName();
      }
    }
    else if (setting.NameEquals("JWTXParent")) {
      if (setting.IsGetRequest()) {
        return jwtPayloadJson.GetParentName();
      }
    }
    else if (setting.NameEquals("JWTXSubTree")) {
      if (setting.IsGetRequest()) {
        return jwtPayloadJson.GetJson();
      }
    }
    else if (setting.NameEquals("FormVarCount")) {
      if (setting.IsGetRequest()) {
        return formVarNames.GetCount().ToString();
      }
      // Both lists are resized to the same count, which keeps names and values aligned.
      int count = setting.ParseInt();
      formVarNames.SetCount(count);
      formVarValues.SetCount(count);
    }
    else if (setting.NameEquals("FormVarValue")) {
      index = setting.ParseIndex();
      // An index at or past the count returns "" for both get and set, and nothing is stored.
      if (!(index < formVarValues.GetCount())) {
        return "";
      }
      if (setting.IsGetRequest()) {
        return formVarValues.Get(index);
      }
      formVarValues.Set(index, setting.GetValueText());
      return "";
    }
    else if (setting.NameEquals("FormVarName")) {
      index = setting.ParseIndex();
      if (!(index < formVarNames.GetCount())) {
        return "";
      }
      if (setting.IsGetRequest()) {
        return formVarNames.Get(index);
      }
      formVarNames.Set(index, setting.GetValueText());
      return "";
    }
    else if (setting.NameEquals("Office365Resource")) {
      if (setting.IsGetRequest()) {
        return GetResource();
      }
      SetResource(setting.GetValueText());
      return "";
    }
    else if (setting.NameEquals("Office365ServiceCapability")) {
      if (setting.IsGetRequest()) {
        return office365ServiceCapability;
      }
      office365ServiceCapability = setting.GetValueText();
      return "";
    }
    else if (setting.NameEquals("Office365ServiceAPIVersion")) {
      if (setting.IsGetRequest()) {
        return office365ServiceApiVersion;
      }
      office365ServiceApiVersion = setting.GetValueText();
      return "";
    }
    else if (setting.NameEquals("Office365ServiceEndpoint")) {
      if (setting.IsGetRequest()) {
        return office365ServiceEndpoint;
      }
      // The endpoint is read-only: DiscoverOffice365Service fills it, and a set request is
      // ignored.
      return "";
    }
    else if (setting.NameEquals("IncludeEmptyRedirectURI")) {
      if (setting.IsGetRequest()) {
        return includeEmptyRedirectUri ? "True" : "False";
      }
      includeEmptyRedirectUri = setting.ParseBool();
    }
    else if (setting.NameEquals("AccessTokenExp") && setting.IsGetRequest()) {
      return GetExpiresIn().ToString();
    }
    else if (setting.NameEquals("AuthMethod")) {
      if (setting.IsGetRequest()) {
        return authMethod.ToString();
      }
      authMethod = setting.ParseInt();
    }
    else if (setting.NameEquals("CodeChallengeMethod") || setting.NameEquals("PKCEChallengeEncoding")) {
      if (setting.IsGetRequest()) {
        return pkceChallengeEncoding.ToString();
      }
      pkceChallengeEncoding = setting.ParseInt();
    }
    else if (setting.NameEquals("DeviceGrantType")) {
      if (setting.IsGetRequest()) {
        return deviceGrantType;
      }
      deviceGrantType = setting.GetValueText();
    }
    else if (setting.NameEquals("CreateNoWindow")) {
      if (setting.IsGetRequest()) {
        return createNoWindow.ToString();
      }
      createNoWindow = setting.ParseBool();
    }
    else if (setting.NameEquals("EncodeBearerToken")) {
      if (setting.IsGetRequest()) {
        return encodeBearerToken ? "True" : "False";
      }
      encodeBearerToken = setting.ParseBool();
    }
    else if (setting.NameEquals("ResponseSuccessHeading")) {
      if (setting.IsGetRequest()) {
        return successHeading;
      }
      successHeading = setting.GetValueText();
      // Clearing the cached page makes HandleRedirectRequest rebuild it with the new heading on
      // the next redirect.
      successPage = "";
    }
    else if (setting.NameEquals("ResponseSuccessMessage")) {
      if (setting.IsGetRequest()) {
        return successMessage;
      }
      successMessage = setting.GetValueText();
      successPage = "";
    }
    else if (setting.NameEquals("ResponseFailureHeading")) {
      if (setting.IsGetRequest()) {
        return failureHeading;
      }
      failureHeading = setting.GetValueText();
      failurePage = "";
    }
    else if (setting.NameEquals("ResponseFailureMessage")) {
      if (setting.IsGetRequest()) {
        return failureMessage;
      }
      failureMessage = setting.GetValueText();
      failurePage = "";
    }
    else if (setting.NameEquals("ResponseHelpURL")) {
      if (setting.IsGetRequest()) {
        return helpUrl;
      }
      helpUrl = setting.GetValueText();
      // Links and images appear in both pages, so both cached pages are cleared.
      ResetResponsePages();
    }
    else if (setting.NameEquals("ResponseLicenseURL")) {
      if (setting.IsGetRequest()) {
        return licenseUrl;
      }
      licenseUrl = setting.GetValueText();
      ResetResponsePages();
    }
    else if (setting.NameEquals("ResponseCompanyURL")) {
      if (setting.IsGetRequest()) {
        return companyUrl;
      }
      companyUrl = setting.GetValueText();
      ResetResponsePages();
    }
    else if (setting.NameEquals("ResponseProductURL")) {
      if (setting.IsGetRequest()) {
        return productUrl;
      }
      productUrl = setting.GetValueText();
      ResetResponsePages();
    }
    else if (setting.NameEquals("ResponseProductImage")) {
      if (setting.IsGetRequest()) {
        return productImage;
      }
      productImage = setting.GetValueText();
      ResetResponsePages();
    }
    else if (setting.NameEquals("ResponseCompanyImage")) {
      if (setting.IsGetRequest()) {
        return companyImage;
      }
      companyImage = setting.GetValueText();
      ResetResponsePages();
    }
    else if (setting.NameEquals("Microsoft365AdminConsentTenant") && setting.IsGetRequest()) {
      return adminConsentTenant;
    }
    else if (setting.NameEquals("Microsoft365AdminConsentError") && setting.IsGetRequest()) {
      return adminConsentError;
    }
    else if (setting.NameEquals("Microsoft365AdminConsentErrorDesc") && setting.IsGetRequest()) {
      return adminConsentErrorDescription;
    }
    else if (setting.NameEquals("Username") || setting.NameEquals("PasswordGrantUsername")) {
      if (setting.IsGetRequest()) {
        return username;
      }
      // This username is the one GetTokenWithPassword uses.
      username = setting.GetValueText();
    }
    else if (setting.NameEquals("IncludeClientCredsInBody")) {
      if (setting.IsGetRequest()) {
        return includeClientCredsInBody.ToString();
      }
      includeClientCredsInBody = setting.ParseBool();
    }
    else if (setting.NameEquals("PKCEVerifier")) {
      if (setting.IsGetRequest()) {
        return GetPkceVerifier();
      }
      SetPkceVerifier(setting.GetValueText());
    }
    else {
      return base.ApplyOption(setting);
    }

    return "";
  }

  internal override void WaitForTimeout(int timeout) {
    try {
      // After the base wait, the event thread answers any redirect another thread has queued, so
      // HandleRedirectRequest callers on other threads are released.
      base.WaitForTimeout(timeout);
    }
    finally {
      if ((object)DictionaryUtil.CurrentThread() == (object)EventThread && !requestHandoff.IsIdle()) {
        requestHandoff.AnswerQueued();
      }
    }
  }

  private void WaitForRequestHandled() {
    // Waiting threads are woken first. The method then waits in 20 ms slices until the queued
    // request has been answered, and wakes waiting threads again.
    lock (((ConnectionBase)this).SyncRoot) {
      DictionaryUtil.PulseAll(((ConnectionBase)this).SyncRoot);
      while (!requestHandoff.IsIdle()) {
        DictionaryUtil.Wait(((ConnectionBase)this).SyncRoot, 20);
      }
      DictionaryUtil.PulseAll(((ConnectionBase)this).SyncRoot);
    }
  }

  private void ResetResponsePages() {
    // Both cached pages are cleared together, so the next redirect rebuilds them.
    successPage = "";
    failurePage = "";
  }

  private string BuildResponsePage(string title, string message) {
    string productIcon = "";
    string logo = "";
    // The help and license links appear only when their URLs are non-empty. The product icon and
    // company logo appear only when their images are set.
    string help = helpUrl.Length > 0 ? "            <a href=\"" + helpUrl + "\" target=\"_blank\">Help</a>\n" : "";
    string license = licenseUrl.Length > 0 ? "            <a href=\"" + licenseUrl + "\" target=\"_blank\">License</a>\n" : "";
    string page;

    if (productImage.Length > 0) {
      productIcon = "            <div class=\"product-icon\">\n              <a href=\"" + productUrl + "\">\n                " + GetProductImageTag() + "\n              </a>\n            </div>\n";
    }

    if (companyImage.Length > 0) {
      logo = "            <div class=\"logo\">\n              <a href=\"" + companyUrl + "\">\n                " + GetCompanyImageTag() + "\n              </a>\n            </div>\n";
    }

    // The title and message are inserted as given, so any markup in them is rendered by the
    // browser.
    page =
      "<!DOCTYPE html>\n" +
      "<html xmlns=\"http://www.w3.org/1999/xhtml\">\n" +
      "<head>\n" +
      "  <title>" + title + "</title>\n" +
      "  <style>\n" +
      "      body {\n" +
      "        font: 16px \"Segoe UI\", \"Helvetica Neue\", Tahoma, Arial, Verdana, sans-serif;\n" +
      "        color: #373f43;\n" +
      "        margin: 0;\n" +
      "        padding: 0;\n" +
      "        width: 100%;\n" +
      "        height: 100%;\n" +
      "      }\n" +
      "      img {\n" +
      "        width: 100%;\n" +
      "      }\n" +
      "      #header_container {\n" +
      "        height: 70px;\n" +
      "        position: fixed;\n" +
      "        top: 0;\n" +
      "        border-bottom: solid 1px gainsboro;\n" +
      "        background-color: #fff;\n" +
      "        z-index: 900;\n" +
      "      }\n" +
      "      #main .container {\n" +
      "        width: 100vw;\n" +
      "        height: 100vh;\n" +
      "        text-align: center;\n" +
      "      }\n" +
      "      .menu-row {\n" +
      "        display: flex;\n" +
      "        align-items: center;\n" +
      "        justify-content: space-between;\n" +
      "        flex-flow: wrap;\n" +
      "        min-height: 70px;\n" +
      "        padding: 0 15px;\n" +
      "        position: relative;\n" +
      "      }\n" +
      "      .row *,\n" +
      "      .row ::after,\n" +
      "      .row ::before {\n" +
      "        -webkit-box-sizing: border-box;\n" +
      "        -moz-box-sizing: border-box;\n" +
      "        box-sizing: border-box;\n" +
      "      }\n" +
      "      .section-menu {\n" +
      "        width: 100%;\n" +
      "      }\n" +
      "      .section-menu .row,\n" +
      "      #submenu_container .row {\n" +
      "        margin: 0;\n" +
      "      }\n" +
      "      .menu-logo-column {\n" +
      "        width: 20% \\9;\n" +
      "      }\n" +
      "      a {\n" +
      "        color: #177cb8;\n" +
      "        text-decoration: none;\n" +
      "      }\n" +
      "      #footer {\n" +
      "        position: absolute;\n" +
      "        bottom: 0;\n" +
      "        width: 100%;\n" +
      "        height: 2.5rem;\n" +
      "      }\n" +
      "      .fixed-footer {\n" +
      "        width: 100%;\n" +
      "        position: fixed;\n" +
      "        bottom: 0;\n" +
      "        border-top: solid 1px #f1f1f1;\n" +
      "        padding: 1em 0;\n" +
      "      }\n" +
      "      .result {\n" +
      "        width: calc(100% - 40px);\n" +
      "        max-width: 500px;\n" +
      "        left: 0;\n" +
      "        right: 0;\n" +
      "        margin-left: auto;\n" +
      "        margin-right: auto;\n" +
      "        position: absolute;\n" +
      "        top: calc(50% - 50px);\n" +
      "        -ms-transform: translateY(-50%);\n" +
      "        transform: translateY(-50%);\n" +
      "        padding: 20px;\n" +
      "      }\n" +
      "      @media screen and (max-width: 901px) {\n" +
      "        .result {\n" +
      "          top: 50%;\n" +
      "        }\n" +
      "      }\n" +
      "      .result-container {\n" +
      "        width: 100%;\n" +
      "        height: 100%;\n" +
      "        border-radius: 5px;\n" +
      "        border: 1px #cecece solid;\n" +
      "      }\n" +
      "      .result-header {\n" +
      "        padding: 15px 30px;\n" +
      "        border-bottom: 1px #cecece solid;\n" +
      "        text-align: center;\n" +
      "        font-weight: bolder;\n" +
      "      }\n" +
      "      .result-body {\n" +
      "        padding: 50px 30px 30px;\n" +
      "      }\n" +
      "      .product-icon {\n" +
      "        width: 150px;\n" +
      "        height: auto;\n" +
      "        margin: 30px auto 60px;\n" +
      "      }\n" +
      "      .result-body p {\n" +
      "        font-size: 15px;\n" +
      "        text-align: center;\n" +
      "        margin: 0 0 5px 0;\n" +
      "      }\n" +
      "      .result-legal {\n" +
      "        padding: 10px;\n" +
      "        font-size: 13px;\n" +
      "      }\n" +
      "      .result-legal .left {\n" +
      "        float: left;\n" +
      "      }\n" +
      "      .result-legal .left .logo {\n" +
      "        width: 120px;\n" +
      "        display: block;\n" +
      "      }\n" +
      "      .result-legal .left .logo > svg {\n" +
      "        width: 100%;\n" +
      "      }\n" +
      "      .result-legal .right {\n" +
      "        text-align: right;\n" +
      "      }\n" +
      "      .result-legal .right a {\n" +
      "        color: #aeaeae;\n" +
      "        margin: 0 5px;\n" +
      "      }\n" +
      "    </style>\n" +
      "</head>\n" +
      "<body>\n" +
      "  <div id=\"main\">\n" +
      "    <div class=\"container\">\n" +
      "      <div class=\"result\">\n" +
      "        <div class=\"result-container\">\n" +
      "          <div class=\"result-header\">" + title + "</div>\n" +
      "          <div class=\"result-body\">\n" +
      "" + productIcon +
      "            <div class=\"result-text\">\n" +
      "              <p>" + message + "</p>\n" +
      "            </div>\n" +
      "          </div>\n" +
      "        </div>\n" +
      "        <div class=\"result-legal\">\n" +
      "          <div class=\"left\">\n" +
      "" + logo +
      "          </div>\n" +
      "          <div class=\"right\">\n" +
      "" + help +
      license +
      "          </div>\n" +
      "        </div>\n" +
      "      </div>\n" +
      "    </div>\n" +
      "  </div>\n" +
      "</body>\n" +
      "</html>";

    return page;
  }

  internal void HandleRedirectRequest(string connectionId, string request) {
    // When an event thread exists and this is a different thread, the request is queued and this
    // thread blocks until the event thread has handled it. Parsing, events and the response
    // therefore run on the event thread.
    if (!(EventThread == null || (object)DictionaryUtil.CurrentThread() == (object)EventThread)) {
      requestHandoff.Enqueue(connectionId, request);
      WaitForRequestHandled();
      return;
    }

    // Parse the query string sent with request from browser
    string path = request;
    string query = "";
    int queryStart = request.IndexOf("?", StringComparison.Ordinal);
    // The request is split only at a "?" after position 0; with no "?", the whole request is the
    // path and the query is empty.
    if (queryStart > 0) {
      path = PacketUtil.SubstringRange(request, 0, queryStart);
      query = PacketUtil.Tail(request, queryStart + 1);
    }

    bool success = false;
    StringList pairs = new StringList();
    // Only pairs that split into exactly two tokens are kept, and only the value is URL-decoded.
    // For example, "code=abc&state=xyz" gives two entries, while "flag" gives one token and is
    // dropped.
    SplitInto(query, "&", pairs);
    parameters.Clear();
    StringList pair = new StringList();
    for (int index = 0; index < pairs.GetCount(); index++) {
      pair.Clear();
      SplitInto(pairs.Get(index), "=", pair);
      if (pair.GetCount() == 2) {
        pair.Set(1, PacketUtil.UrlDecode(pair.Get(1)));
        parameters.Add(new FormParameter(pair.Get(0), pair.Get(1), false));
      }
    }

    // With no configured state, any response is accepted. Otherwise the state must match exactly;
    // on a mismatch the loops below read no parameters, success stays false, and the browser gets
    // the failure page.
    bool stateMatches = IsEmpty(state) || state.Equals(GetResponseParam("state"));

    if (grantType == 4) {
      for (int index = 0; stateMatches && index < parameters.Count; index++) {
        string name = ((FormParameter)parameters[index]).GetName().ToLower(CultureInfo.InvariantCulture);
        string value = ((FormParameter)parameters[index]).GetValue();
        if (name.Equals("tenant")) {
          adminConsentTenant = value;
        }
        else if (name.Equals("admin_consent")) {
          // Success requires admin_consent to equal "true", ignoring case. The tenant and error
          // fields are stored as they arrive.
          success = PacketUtil.SameIgnoreCase(value, "true");
          adminConsentGranted = success;
        }
        else if (name.Equals("error")) {
          adminConsentError = value;
        }
        else if (name.Equals("error_description")) {
          adminConsentErrorDescription = value;
        }
      }
    } else if (IsFlow(1)) {
      // In the implicit flow the token arrives in the URL fragment, which the browser does not
      // send to the server. The first request gets a page whose script sends the fragment back as
      // a query to the resolver path. The method returns without closing the connection or
      // stopping the server.
      if (!path.Equals("/nsoftwareURLFragmentResolver")) {
        string resolverPage =
          "<!DOCTYPE html>\n" +
          "<html lang=\"en\">\n" +
          "    <HEAD>\n" +
          "      <script>\n" +
          "          window.onload = function(e) {\n" +
          "              var url = window.location.href\n" +
          "              var pos = url.indexOf('#')\n" +
          "              var para = url.substring(pos + 1)\n" +
          "              var getUrl = '" + (EmbeddedServer.IsSslEnabled() ? "https://" : "http://") + EmbeddedServer.GetLocalHost() + ":" + EmbeddedServer.GetLocalPort() + "/nsoftwareURLFragmentResolver?' + para\n" +
          "              var http = new(this.XMLHttpRequest || ActiveXObject)('MSXML2.XMLHTTP.3.0');\n" +
          "              http.open('GET', getUrl, true);\n" +
          "              http.send(null);\n" +
          "          }\n" +
          "      </script>\n" +
          "    </HEAD>\n" +
          "    <body><h3 style='color:green;margin:30px'>OAuth Get Authorization Successful!</h3></body>\n" +
          "</HTML>";
        string resolverResponse = "HTTP/1.1 200 OK\r\nContent-Length: " + resolverPage.Length + "\r\nContent-Type: text/html\r\n";
        resolverResponse = resolverResponse + "\r\n" + resolverPage;
        EmbeddedServer.SendBytes((object)connectionId, PacketUtil.ToBytes(resolverResponse));
        return;
      }

      // The resolver request is answered as "/" so it is not treated as not found and it ends the
      // wait.
      path = "/";
      for (int index = 0; stateMatches && index < parameters.Count; index++) {
        string name = ((FormParameter)parameters[index]).GetName().ToLower(CultureInfo.InvariantCulture);
        string value = ((FormParameter)parameters[index]).GetValue();
        if (name.Equals("access_token")) {
          SetAccessToken(value);
          success = true;
        }
        else if (name.Equals("refresh_token")) {
          SetRefreshToken(value);
        }
        else if (name.Equals("token_type")) {
          SetTokenType(value);
        }
        else if (name.Equals("expires_in")) {
          SetExpiresIn(value);
        }
        else if (name.Equals("code")) {
          SetAuthorizationCode(value);
        }
      }
    } else {
      // The first "code" entry, matched ignoring case, is taken as the authorization code.
      for (int index = 0; stateMatches && index < parameters.Count; index++) {
        if (EqualsIgnoreCase(((FormParameter)parameters[index]).GetName(), "code")) {
          authorizationCode = ((FormParameter)parameters[index]).GetValue();
          success = true;
          break;
        }
      }
    }

    // Any path other than "/" is answered with 404, and the server keeps running; for example, a
    // browser request for /favicon.ico does not end the wait.
    bool notFound = !(path == null || path.Equals("/"));

    // The pages are built only when needed and stay cached until a Response setting clears them.
    if (successPage.Length == 0) {
      successPage = BuildResponsePage(successHeading, successMessage);
    }

    if (failurePage.Length == 0) {
      failurePage = BuildResponsePage(failureHeading, failureMessage);
    }

    // Generate HTTP response to browser
    string[] headers = new string[1];
    headers[0] = "Content-Type: text/html\r\n";
    string[] body = new string[1];
    body[0] = success ? successPage : failurePage;

    if (notFound) {
      headers[0] = "HTTP/1.1 404 Not Found\r\nConnection: Close\r\n";
      body[0] = "Not Found";
    }

    LogInfo("Redirecting to the embedded web server with the request path: " + path);
    RaiseSendResponse(path, query, headers, body);

    // Headers set by a handler are completed: a status line is added if missing, a trailing CRLF
    // is ensured, and Content-Length is computed as body[0].Length when absent.
    string response = headers[0];
    if (!response.StartsWith("HTTP/", StringComparison.Ordinal)) {
      response = "HTTP/1.1 200 OK\r\n" + response;
    }
    if (!response.EndsWith("\r\n", StringComparison.Ordinal)) {
      response += "\r\n";
    }
    if (response.IndexOf("Content-Length", StringComparison.Ordinal) < 0) {
      response = response + "Content-Length: " + body[0].Length + "\r\n";
    }
    response = response + "\r\n" + body[0];
    EmbeddedServer.SendBytes((object)connectionId, PacketUtil.ToUtf8Bytes(response));
    EmbeddedServer.CloseConnection((object)connectionId);

    // Only an answered "/" request stops the server, which ends the wait loop in
    // AuthorizeInBrowser or GetTokenImplicit.
    if (!notFound) {
      EmbeddedServer.SetRunning(false);
      ((ListenerBase)EmbeddedServer).StopListening();
    }
  }

  /* Give the user a chance to set or modify the html which is returned to the
     browser as a result of being redirected to the embedded web server.*/
  public void RaiseSendResponse(string path, string query, string[] headers, string[] body) {
    if (events != null) {
      // Every Raise method forwards only when an events receiver is set; otherwise the call does
      // nothing.
      events.OnSendResponse(path, query, headers, body);
    }
  }

  /* Give the user the chance to modify the authorization url or the browser command */
  public void RaiseLaunchBrowser(string[] url, string[] command) {
    if (events != null) {
      events.OnLaunchBrowser(url, command);
    }
  }

  public override void RaiseConnected(int code, string description) {
    if (events != null) {
      events.OnConnected(code, description);
    }
  }

  public override void RaiseConnectionStatus(string message, int code, string description, string detail) {
    if (events != null) {
      // The detail argument is not forwarded.
      events.OnConnectionStatus(message, code, description);
    }
  }

  public override void RaiseRedirect(string location, bool[] accept) {
    if (events != null) {
      events.OnRedirect(location, accept);
    }
  }

  public override void RaiseDisconnected(int code, string description) {
    // The base class is notified first, and then the events receiver.
    base.RaiseDisconnected(code, description);
    if (events != null) {
      events.OnDisconnected(code, description);
    }
  }

  public override void RaiseHeader(string name, string value) {
    if (events != null) {
      events.OnHeader(name, value);
    }
  }

  public override void RaiseSetCookie(string name, string value, string expires, string domain, string path, bool secure) {
    if (events != null) {
      events.OnSetCookie(name, value, expires, domain, path, secure);
    }
  }

  public override void RaiseStartTransfer(int direction) {
    // The transfer events are forwarded only for direction 1. Calls for any other direction are
    // dropped.
    if (direction == 1 && events != null) {
      events.OnStartTransfer(direction);
    }
  }

  public override void RaiseTransfer(int direction, long bytesTransferred, int percentDone, byte[] data) {
    if (direction == 1 && events != null) {
      events.OnTransfer(direction, bytesTransferred, percentDone, data);
    }
  }

  public override void RaiseEndTransfer(int direction) {
    if (direction == 1 && events != null) {
      events.OnEndTransfer(direction);
    }
  }

  public override void RaiseError(int code, string description) {
    if (events != null) {
      events.OnError(code, description);
    }
  }

  public override void RaiseStatus(string name, int code, string value) {
    if (events != null) {
      events.OnStatus(name, code, value);
    }
  }

  public override void RaiseLog(int level, string message, string type) {
    if (events != null) {
      events.OnLog(level, message, type);
    }
  }

  private sealed partial class ProcessErrorCollector {
    /// <summary>
    /// Each non-empty standard-error line is appended with a newline. LaunchBrowser throws with the
    /// collected text once the process exits.
    /// </summary>
    public void OnErrorDataReceived(object sender, DataReceivedEventArgs e) {
      if (!string.IsNullOrEmpty(e.Data)) {
        errors.Append(e.Data + Environment.NewLine);
      }
    }
  }
}
}
