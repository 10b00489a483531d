using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace App.Cryptography {
internal sealed partial class OAuthFlow : HttpRequester {

  public string GetAccessToken() {
    return nv;
  }

  public void ConfigureProxy(string value) {
    nv = value;
  }

  public void SetRange(string value) {
    l = value;
  }

  public string GetPkceVerifier() {
    return lH;
  }

  public void SetPkceVerifier(string value) {
    lH = value;
  }

  public int InitializeDefaults() {
    return pq;
  }

  public void SetFlowMode(int value) {
    pq = value;
    // Make sure the value specified in valid.
    if (!(pq >= 0 && pq <= 4)) {
      pq = 0;
    }
  }

  public void SetRefreshToken(string value) {
    pa = value;
  }

  public void Head(string value) {
    value = value.ToLower(CultureInfo.InvariantCulture);
    if (value.Equals("bearer")) {
      pj = 0; // TOKEN_TYPE_BEARER
    }
    else if (value.Equals("mac")) {
      pj = 1; // TOKEN_TYPE_MAC
    }
  }

  public string GetTokenType() {
    string result;
    switch (pj) {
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

  public int GetRemainingPollTime() {
    return pm;
  }

  private void SetExpiresIn(string value) {
    if (!IsEmpty(value)) {
      pm = ((ConnectionBase)this).t(value);
    }
  }

  public string PurgeInvalidCookies() {
    return lN;
  }

  public void Post(string value) {
    lN = value;
    string data = value;
    FileStreamSource stream = null;
    try {
      FileHandle file = new FileHandle(data);
      if (file.t()) {
        stream = new FileStreamSource(file);
        byte[] content = new byte[stream.AT()];
        stream.G(content, 0, content.Length);
        data = PacketUtil.uY(content);
      }

      JsonReader json = new JsonReader(null, new object());
      json.i(true);
      json.x(true);
      json.Cv(data);

      string privateKey = ReadJsonValue(json, "/json/private_key");
      if (privateKey.Length > 0) {
        py = privateKey;
        px = 7;
        pz = "";
        qa = "*";
      }

      string clientEmail = ReadJsonValue(json, "/json/client_email");
      if (clientEmail.Length > 0) {
        qc = clientEmail;
      }

      string clientId = ReadJsonValue(json, "/json/client_id");
      if (clientId.Length > 0) {
        oa = clientId;
      }

      string tokenUri = ReadJsonValue(json, "/json/token_uri");
      if (tokenUri.Length > 0) {
        pc = tokenUri;
        U = tokenUri;
      }

      string authUri = ReadJsonValue(json, "/json/auth_uri");
      if (authUri.Length > 0) {
        v = authUri;
      }
    } catch (Exception) {
    } finally {
      if (stream != null) {
        try {
          stream.Au();
        } catch (Exception) {
        }
        stream = null;
      }
    }
  }

  public bool IsSecureServer() {
    return pd.IsSocksVersionSet();
  }

  public int GetServerPort() {
    return pd.GetLocalPort();
  }

  public string GetResponseType() {
    return ps;
  }

  public void SetResponseType(string value) {
    ps = value;
  }

  public bool IsComplete() {
    return qp;
  }

  public string GetSuccessPage() {
    return t;
  }

  public void Delete(string value) {
    t = value;
  }

  public string GetFailurePage() {
    return pk;
  }

  public void SetFailurePage(string value) {
    pk = value;
  }

  public string GetProductImageTag() {
    return BuildImageTag(li);
  }

  public string GetAuthorization() {
    return BuildImageTag(lF);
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
      if (file.t()) {
        IntegrityVerifier buffer = new IntegrityVerifier();
        byte[] chunk = new byte[65536];
        int count;
        FileStreamSource stream = null;
        try {
          stream = new FileStreamSource(file);
          while ((count = stream.mj(chunk)) > 0) {
            buffer.J(chunk, 0, count);
          }
          stream.Au();
        }
        catch (Exception) {
          throw new QuicException(305, "Could not read file (" + file.h() + ").");
        }
        finally {
          if (stream != null) {
            try {
              stream.Au();
            }
            catch (Exception) {
            }
          }
        }
        if (source.EndsWith(".svg", StringComparison.Ordinal)) {
          result = PacketUtil.uY(buffer.J());
        }
        else {
          string encoded = PacketUtil.D(buffer.J());
          result = "<img src=\"data:image/png;base64," + encoded + "\" />";
        }
      }
      else {
        result = null;
      }
    }
    return result;
  }

  private void ResetState() {
    nv = "";
    l = "";
    nx = "";
    ny = "";
    nz = true;
    oz.Clear();
    pa = "";
    pb = "";
    pp = false;
    pn = 0;
    po = 0L;
    pt.Clear();
    pu.Clear();
    J = "https://www.googleapis.com/oauth2/v1/tokeninfo";
    lv = "http://oauth.net/grant_type/device/1.0";
    u = true;
    py = "";
    px = 0;
    pz = "";
    qa = "*";
    qb = "";
    qc = "";
    U = "";
    qd = 3600;
    z = "RS256";
    pw = "";
    pv = "";
    qf = 0;
    qh.O();
    qj.O();
    ll = "";
    lP = "";
    lk = "";
    pq = 0;
    pr = "";
    ps = "";
    qm = false;
    qp = true;
    qy = true;
    y = true;
    qt = 0;
    lH = "";
    lQ = "";
    qv.Clear();
    qx.Clear();
  }

  private bool IsFlow(int mode) {
    return mode == pq && (op == 0 || op == 3);
  }

  private static bool IsEmpty(string value) {
    return value == null || !(value.Length > 0);
  }

  private static bool EqualsIgnoreCase(string first, string second) {
    if (IsEmpty(first) || IsEmpty(second)) {
      return false;
    }
    return first.ToLower(CultureInfo.InvariantCulture).Equals(second.ToLower(CultureInfo.InvariantCulture));
  }

  private string GetResponseParam(string name) {
    int index = FindParam(name, false);
    if (index < 0) {
      return "";
    }
    FormParameter param = (FormParameter)oz[index];
    return param.i();
  }

  private int FindParam(string name, bool isRequest) {
    name = name.ToLower(CultureInfo.InvariantCulture);
    for (int index = 0; index < oz.Count; index++) {
      FormParameter param = (FormParameter)oz[index];
      if (param.w() == isRequest && param.M().Equals(name)) {
        return index;
      }
    }
    return -1;
  }

  private void AddRequestParam(string name, string value) {
    if (!(FindParam(name, true) >= 0 || IsEmpty(value))) {
      oz.Add(new FormParameter(name, value));
    }
  }

  private static string GetBrowserCommand() {
    string platform = "win";
    string command;
    if (Environment.OSVersion.Platform == PlatformID.Unix) {
      if (Directory.Exists("/Applications") && Directory.Exists("/System")) {
        platform = "mac";
      }
      else {
        platform = "linux";
      }
    }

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
        url = url.Replace("^", "^^").Replace("&", "^&").Replace("|", "^|").Replace("<", "^<").Replace(">", "^>").Replace("\"", "%22");
      }
      command = command + " " + url;
      url = command.Substring(command.IndexOf(' '));
      command = command.Substring(0, command.IndexOf(' '));

      if (wait) {
        ProcessErrorCollector collector = new ProcessErrorCollector();
        Process process = new Process();
        collector.w = new StringBuilder();

        process.StartInfo.WorkingDirectory = Environment.SystemDirectory;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.FileName = command;
        process.StartInfo.CreateNoWindow = createNoWindow;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.Arguments = url;
        process.ErrorDataReceived += new DataReceivedEventHandler(collector.OnErrorDataReceived);
        process.Start();
        process.BeginErrorReadLine();
        process.WaitForExit();
        process.Close();
        if (collector.w.ToString() != "") {
          throw new Exception(collector.w.ToString());
        }
      }
      else {
        Process.Start(command, url);
      }
    }
    catch (IOException e) {
      throw new QuicException((Exception)e);
    }
  }

  private void SplitInto(string text, string separator, StringList target) {
    PathTokenizer splitter = new PathTokenizer(text, separator);
    while (splitter.HasMore()) {
      target.D(splitter.Next());
    }
  }

  private void WaitSeconds(int seconds) {
    FileTimeValue deadline = new FileTimeValue().N(seconds);
    while (!pp && deadline.O(FileTimeValue.N()) > 0) {
      e();
    }
  }

  private void RequestDeviceCode() {
    if (IsEmpty(oa)) {
      throw new QuicException(803, "The ClientId property must be set before calling this method.");
    }
    if (IsEmpty(v)) {
      throw new QuicException(802, "The ServerAuthURL property must be set before calling this method.");
    }

    CharBuffer request = new CharBuffer();
    request.N("client_id=");
    request.Nw(oa);
    if (!IsEmpty(nx)) {
      request.N("&scope=");
      request.Nw(nx);
    }
    PostTokenRequest(v, request.w(), true);

    l = GetResponseParam("device_code");
    SetExpiresIn(GetResponseParam("expires_in"));
    string interval = GetResponseParam("interval");
    if (!IsEmpty(interval)) {
      pl = ((ConnectionBase)this).t(interval);
    }
  }

  private void PollDeviceToken() {
    if (IsEmpty(oa)) {
      throw new QuicException(803, "The ClientId property must be set before calling this method.");
    }
    if (IsEmpty(pc)) {
      throw new QuicException(810, "The ServerTokenURL property must be set before calling this method.");
    }
    if (IsEmpty(l)) {
      throw new QuicException(809, "No AuthorizationCode specified. Call GetAuthorizationURL first to populate AuthorizationCode automatically.");
    }

    CharBuffer request = new CharBuffer();
    request.N("code=");
    request.Nw(l);
    request.N("&client_id=");
    request.Nw(oa);
    if (!IsEmpty(os)) {
      request.N("&client_secret=");
      request.Nw(os);
    }
    request.N("&grant_type=");
    request.N(lv);

    string error = "authorization_pending";
    while (!pp && pm > 0 && IsEmpty(nv) && EqualsIgnoreCase(error, "authorization_pending")) {
      WaitSeconds(pl);
      pm -= pl;
      PostTokenRequest(pc, request.w(), false);
      error = GetResponseParam("error");
    }

    if (!IsEmpty(error)) {
      throw new QuicException(811, "Error: " + error);
    }
  }

  private void RequestToken(bool refresh) {
    if (op != 4) {
      if (IsEmpty(oa)) {
        throw new QuicException(803, "The ClientId property must be set before calling this method.");
      }
      if (!refresh && IsEmpty(l)) {
        throw new QuicException(809, "No AuthorizationCode specified.");
      }
    }
    if (IsEmpty(pc)) {
      throw new QuicException(810, "The ServerTokenURL property must be set before calling this method.");
    }

    CharBuffer request = new CharBuffer();
    if (op == 4) {
      if (qf == 1) {
        request.N("scope=");
        request.Nw(nx);
        request.N("&client_id=");
        request.Nw(oa);
        request.N("&client_assertion_type=");
        request.Nw("urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
        request.N("&client_assertion=");
        request.Nw(pv);
        request.N("&grant_type=client_credentials");
      }
      else if (qf == 0) {
        request.N("grant_type=");
        request.Nw("urn:ietf:params:oauth:grant-type:jwt-bearer");
        request.N("&assertion=");
        request.Nw(pv);
      }
    }
    else {
      if (refresh) {
        request.N("refresh_token=");
        request.Nw(pa);
      }
      else {
        request.N("code=");
        request.Nw(l);
        if (pb.Length > 0 || ql) {
          request.N("&redirect_uri=");
          request.Nw(pb);
        }
      }

      if (qs == 1) {
        SetAuthScheme(0);
        SetProxyUser(oa);
        SetProxyPassword(os);
      }
      else {
        request.N("&client_id=");
        request.Nw(oa);
        if (!IsEmpty(os)) {
          request.N("&client_secret=");
          request.Nw(os);
        }
        else if (qf == 1 && !PacketUtil.uh(py)) {
          string assertion = "";
          try {
            assertion = BuildJwt();
          }
          catch (Exception) {
          }
          if (assertion.Length > 0) {
            pv = assertion;
            request.N("&client_assertion_type=");
            request.Nw("urn:ietf:params:oauth:client-assertion-type:jwt-bearer");
            request.N("&client_assertion=");
            request.Nw(assertion);
          }
        }
      }

      if (pq == 0 && qt != 0) {
        request.N("&code_verifier=");
        request.Nw(lH);
      }
      request.N("&grant_type=" + (refresh ? "refresh_token" : "authorization_code"));
    }

    if (!(IsEmpty(ll) || IsEmpty(lP) || !IsEmpty(GetResource()))) {
      SetResource("https://api.office.com/discovery/");
    }

    for (int index = 0; index < qh.U(); index++) {
      request.N("&");
      request.N(qh.w(index));
      request.N("=");
      request.Nw(qj.w(index));
    }

    PostTokenRequest(pc, request.w(), true);

    if (!(refresh || IsEmpty(nv) || IsEmpty(ll) || IsEmpty(lP))) {
      DiscoverOffice365Service();
    }
  }

  private void DiscoverOffice365Service() {
    QuicException error = null;
    string authorization = this.Fu();
    string resourceId = null;

    try {
      Connect();
      SetAuthorizationValue("Bearer " + PacketUtil.h(3, nv));
      SendRequest("https://api.office.com/discovery/v2.0/me/services");
      ExecuteAction(1);
    }
    catch (QuicException e) {
      error = e;
    }
    finally {
      SetAuthorizationValue(authorization);
    }

    string response = HttpResponseReader.O(GetResponseBytes());
    if (error != null && IsEmpty(response)) {
      throw error;
    }

    response = response.Trim();
    if (response.StartsWith("{", StringComparison.Ordinal)) {
      ph.b();
      ph.i(true);
      ph.x(true);
      ph.Cv(response);
      string path = "/json/value";
      if (ph.CK(path)) {
        ph.CQ(path);
        int count = ph.uv();
        for (int index = 1; index <= count; index++) {
          string itemPath = path + "/[" + index + "]";
          ph.CQ(itemPath);
          string capability = GetJsonValue("capability");
          string apiVersion = GetJsonValue("serviceApiVersion");
          if (PacketUtil.iy(capability, ll) && PacketUtil.iy(apiVersion, lP)) {
            lk = GetJsonValue("serviceEndpointUri");
            resourceId = GetJsonValue("serviceResourceId");
            break;
          }
        }
      }
    }
    else {
      throw new QuicException(811, "Unexpected response: " + response);
    }

    if (error != null) {
      throw error;
    }

    if (!IsEmpty(resourceId)) {
      SetResource(resourceId);
      RequestToken(true);
    }
    else {
      throw new QuicException(812, "An Office 365 service matching the specified capability and API version could not be found.");
    }
  }

  private string GetJsonValue(string path) {
    string value = "";
    if (ph.CK(path)) {
      ph.CQ(path);
      value = ph.ua();
      ph.CQ("..");
    }
    return value;
  }

  private void PostTokenRequest(string url, string body, bool checkError) {
    QuicException error = null;
    try {
      SetPostData(PacketUtil.up(body));
      SetContentType("application/x-www-form-urlencoded");
      SendRequest(url);
      ExecuteAction(2);
    }
    catch (QuicException e) {
      error = e;
    }

    string response = HttpResponseReader.O(GetResponseBytes());
    if (error != null && IsEmpty(response)) {
      throw error;
    }

    oz.Clear();
    response = response.Trim();
    if (response.StartsWith("{", StringComparison.Ordinal)) {
      ph.b();
      ph.i(true);
      ph.x(true);
      ph.Cv(response);
      ph.CQ("/");
      XmlNode node = ph.apf.Z();
      while (node != null) {
        oz.Add(new FormParameter(node.h(), node.sh(), false));
        node = node.sX();
      }
    }
    else {
      throw new QuicException(811, "Unexpected response: " + response);
    }

    for (int index = 0; index < oz.Count; index++) {
      FormParameter param = (FormParameter)oz[index];
      if (param.w()) {
        continue;
      }
      string name = param.M().ToLower(CultureInfo.InvariantCulture);
      if (name.Equals("access_token")) {
        ConfigureProxy(param.i());
        string[] parts = PacketUtil.P(nv, ".");
        if (parts.Length == 3 && PacketUtil.uj(PacketUtil.uD(parts[1]))) {
          if (parts[1].Length % 4 == 2) {
            parts[1] = parts[1] + "==";
          }
          else if (parts[1].Length % 4 == 3) {
            parts[1] = parts[1] + "=";
          }
          try {
            pw = PacketUtil.uq(PacketUtil.a(parts[1]));
          }
          catch (Exception) {
            continue;
          }
          pi.b();
          pi.i(true);
          pi.x(true);
          pi.Cv(pw);
        }
      }
      else if (name.Equals("refresh_token")) {
        SetRefreshToken(param.i());
      }
      else if (name.Equals("token_type")) {
        Head(param.i());
      }
      else if (name.Equals("expires_in")) {
        SetExpiresIn(param.i());
      }
    }

    if (checkError) {
      if (error != null) {
        throw error;
      }
      string errorCode = GetResponseParam("error");
      if (!IsEmpty(errorCode)) {
        if (pq == 4) {
          string description = GetResponseParam("error_description");
          throw new QuicException(811, "Error: " + errorCode + (description.Length > 0 ? ", description: " + description : ""));
        }
        throw new QuicException(811, "Error: " + errorCode);
      }
    }
  }

  private void AuthorizeInBrowser(bool codeSupplied, bool forceServer) {
    if (!GetAllowLaunchBrowser()) {
      throw new QuicException(816, "AllowLaunchBrowser is false, launch browser failed.");
    }

    if (IsEmpty(pb) || forceServer) {
      if (!((ListenerBase)pd).GetTls13SupportedGroups()) {
        StartWebServer();
      }
      if (IsEmpty(pb)) {
        pb = (IsSecureServer() ? "https" : "http") + "://" + pg + ":" + pd.GetLocalPort();
      }
    }

    if (nz) {
      ny = BuildAuthorizationUrl();
    }
    nz = true;

    string[] command = new string[1];
    command[0] = GetBrowserCommand();
    if (op == 3) {
      command[0] = "";
    }
    string[] url = new string[1];
    url[0] = ny;
    RaiseLaunchBrowser(url, command);
    ny = url[0];

    if (!IsEmpty(command[0])) {
      LogInfo("Launching a browser with the authorization URL: " + ny);
      LaunchBrowser(command[0], ny, true, u);
    }

    if (((ListenerBase)pd).GetTls13SupportedGroups()) {
      pd.SetRunning(true);
      if (pn > 0) {
        po = SystemClock.L() + pn * bd;
      }
      while (pd.GetDefaultHost() && !pp) {
        e();
        pd.e();
        if (pp) {
          pd.SetRunning(false);
        }
        if (pn > 0 && SystemClock.L() > po) {
          pd.SetRunning(false);
          StopWebServer();
          throw new QuicException(201, "Timeout.");
        }
      }
      if (!pf) {
        StopWebServer();
      }
    }
    else if (!codeSupplied) {
      throw new QuicException(809, "The AuthorizationCode property must be set before calling this method.");
    }
  }

  private void GetTokenWithBrowser() {
    if (IsEmpty(nv)) {
      if (IsEmpty(l)) {
        AuthorizeInBrowser(false, false);
      }
      RequestToken(false);
    }
  }

  private void GetTokenWithoutBrowser() {
    if (IsEmpty(nv)) {
      if (IsEmpty(l)) {
        if (nz) {
          ny = BuildAuthorizationUrl();
        }
        nz = true;
        throw new QuicException(809, "The AuthorizationCode property must be set before calling this method.");
      }
      RequestToken(false);
    }
  }

  private void GetTokenWithJwt() {
    if (IsEmpty(nv)) {
      pv = BuildJwt();
      RequestToken(false);
    }
  }

  private string BuildJwt() {
    string issuer = qc;
    string subject = qb;
    if (qf == 1) {
      if (PacketUtil.uh(issuer)) {
        issuer = oa;
      }
      if (PacketUtil.uh(subject)) {
        subject = oa;
      }
    }

    string jwt = "";
    CharBuffer buffer = new CharBuffer();
    BeginJson(buffer);
    AppendJsonField("typ", "JWT", buffer);
    AppendJsonField("alg", z, buffer);
    if (qf == 1) {
      Certificate certificate = new Certificate(px, py, pz, qa);
      AppendJsonField("x5t", PacketUtil.x(PacketUtil.uo(certificate.lI())), buffer);
    }
    EndJson(buffer);
    jwt = PacketUtil.h(14, buffer.g());

    long now = FileTimeValue.N().S() / 1000L;
    buffer = new CharBuffer();
    BeginJson(buffer);
    AppendJsonField("iss", issuer, buffer);
    AppendJsonField("scope", nx, buffer);
    AppendJsonField("aud", U, buffer);
    AppendJsonField("iat", now, buffer);
    AppendJsonField("exp", now + qd, buffer);
    AppendJsonField("sub", subject, buffer);
    EndJson(buffer);
    jwt = jwt + "." + PacketUtil.h(14, buffer.g());

    if (IsEmpty(z) || !PacketUtil.iy(z, "RS256")) {
      throw new QuicException(814, "Invalid JWT signature algorithm.");
    }
    jwt = jwt + "." + PacketUtil.uY(PacketUtil.O(14, SignJwt(jwt, px, py, pz, qa)));
    return jwt;
  }

  private void GetTokenImplicit() {
    if (!IsEmpty(nv)) {
      return;
    }

    if (!GetAllowLaunchBrowser()) {
      throw new QuicException(816, "AllowLaunchBrowser is false, launch browser failed.");
    }

    if (IsEmpty(pb)) {
      if (!((ListenerBase)pd).GetTls13SupportedGroups()) {
        StartWebServer();
      }
      pb = (IsSecureServer() ? "https" : "http") + "://" + pg + ":" + pd.GetLocalPort();
    }

    if (nz) {
      ny = BuildAuthorizationUrl();
    }
    nz = true;

    string[] command = new string[1];
    command[0] = GetBrowserCommand();
    if (op == 3) {
      command[0] = "";
    }
    string[] url = new string[1];
    url[0] = ny;
    RaiseLaunchBrowser(url, command);
    ny = url[0];

    if (!IsEmpty(command[0])) {
      LogInfo("Launching a browser with the authorization URL: " + ny);
      LaunchBrowser(command[0], ny, false, u);
    }

    if (((ListenerBase)pd).GetTls13SupportedGroups()) {
      pd.SetRunning(true);
      if (pn > 0) {
        po = SystemClock.L() + pn * bd;
      }
      while (pd.GetDefaultHost() && !pp) {
        e();
        pd.e();
        if (pp) {
          pd.SetRunning(false);
        }
        if (pn > 0 && SystemClock.L() > po) {
          pd.SetRunning(false);
          StopWebServer();
          throw new QuicException(201, "Timeout.");
        }
      }
      if (!pf) {
        StopWebServer();
      }
    }
  }

  private void GetTokenWithPassword() {
    CharBuffer request = new CharBuffer();
    request.N("grant_type=password");
    if (oc.Length > 0) {
      request.N("&client_id=");
      request.Nw(oa);
      request.N("&username=");
      request.Nw(oc);
    }
    else {
      request.N("&username=");
      request.Nw(oa);
    }

    request.N("&password=");
    request.Nw(os);

    if (nx.Length > 0) {
      request.N("&scope=");
      request.Nw(nx);
    }

    for (int index = 0; index < qh.U(); index++) {
      request.N("&");
      request.N(qh.w(index));
      request.N("=");
      request.Nw(qj.w(index));
    }

    try {
      SetProxyUser(oc.Length > 0 ? oc : oa);
      SetProxyPassword(os);
      PostTokenRequest(pc, request.w(), true);
    }
    finally {
      SetProxyUser("");
      SetProxyPassword("");
    }
  }

  private void GetTokenWithClientCredentials() {
    CharBuffer request = new CharBuffer();
    request.N("grant_type=client_credentials");
    if (nx.Length > 0) {
      request.N("&scope=");
      request.Nw(nx);
    }

    for (int index = 0; index < qh.U(); index++) {
      request.N("&");
      request.N(qh.w(index));
      request.N("=");
      request.Nw(qj.w(index));
    }

    try {
      if (qz) {
        request.N("&client_id=");
        request.Nw(oa);
        request.N("&client_secret=");
        request.Nw(os);
      }
      else {
        SetProxyUser(oa);
        SetProxyPassword(os);
      }
      PostTokenRequest(pc, request.w(), true);
    }
    finally {
      SetProxyUser("");
      SetProxyPassword("");
    }
  }

  private void RequestAdminConsent() {
    ny = BuildAuthorizationUrl();
    bool savedFlag = nz;
    try {
      nz = false;
      AuthorizeInBrowser(false, true);
    }
    finally {
      nz = savedFlag;
    }
    if (lS.Length == 0) {
      throw new QuicException(812, "Failed to get tenant");
    }
  }

  private static byte[] SignJwt(string data, int storeType, string store, string password, string subject) {
    byte[] signature = null;
    try {
      Certificate certificate = new Certificate(storeType, store, password, subject);
      signature = CryptoHelpers.SignData(CertificateChecker.V(certificate), PacketUtil.up(data), "sha256");
    }
    catch (Exception e) {
      throw new QuicException(e, 815, "The JWT signature operation failed: " + QuicException.L(e));
    }
    return signature;
  }

  private static void AppendJsonField(string name, object value, CharBuffer buffer) {
    if (value == null || (value is string && "".Equals(value))) {
      return;
    }

    buffer.Fu("\"").Fu(name).Fu("\":");
    if (value is string) {
      buffer.Fu("\"");
    }
    buffer.Fu(EscapeJson(value == null ? "" : value.ToString()));
    if (value is string) {
      buffer.Fu("\"");
    }
    buffer.Fu(",");
  }

  private static void BeginJson(CharBuffer buffer) {
    buffer.Fu("{");
  }

  private static void EndJson(CharBuffer buffer) {
    if (buffer.y() > 0 && buffer.V(buffer.y() - 1) == ',') {
      buffer.y(buffer.y() - 1);
    }
    buffer.Fu("}");
  }

  private static string EscapeJson(string text) {
    StringBuilder result = new StringBuilder();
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
      if (json.CK(path)) {
        json.CQ(path);
        return json.ua();
      }
    }
    catch (Exception) {
    }
    return "";
  }

  private string GetJwtSignatureAlgorithm() {
    if (EqualsIgnoreCase(z, "RS256")) {
      return "RSA-SHA256";
    }
    return z;
  }

  private void SetJwtSignatureAlgorithm(string value) {
    if (EqualsIgnoreCase(value, "RSA-SHA256")) {
      z = "RS256";
    } else {
      z = value;
    }
  }

  private void GetTokenWithDeviceCode() {
    if (IsEmpty(nv)) {
      if (IsEmpty(l)) {
        ny = BuildAuthorizationUrl();
        throw new QuicException(809, "DeviceUserCode must be set before calling this method.");
      }
      PollDeviceToken();
    }
  }

  private void SetResource(string value) {
    int index = qh.g("resource");
    if (index > -1) {
      qj.w(index, value);
    } else {
      qh.D("resource");
      qj.D(value);
    }
  }

  private string GetResource() {
    int index = qh.g("resource");
    if (index > -1) {
      return qj.w(index);
    }
    return "";
  }

  private string CreateCodeChallenge() {
    lH = PacketUtil.x(CryptoHelpers.GenerateRandomBytes(32));
    lH = PacketUtil.P(lH, "=")[0];
    lH = lH.Replace("+", "-");
    lH = lH.Replace("/", "_");

    string challenge;
    if (qt == 1) {
      challenge = lH;
    } else if (qt == 2) {
      string hash = "";
      try {
        byte[] digest = CryptoHelpers.ComputeHashOfBytes("SHA256", PacketUtil.uF(lH));
        hash = PacketUtil.x(digest);
        hash = PacketUtil.P(hash, "=")[0].Replace("+", "-").Replace("/", "_");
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
    pp = false;

    if (IsEmpty(pa)) {
      switch (op) {
      case 0:
      case 3:
        switch (pq) {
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

    if (IsComplete() && IsEmpty(nv)) {
      throw new QuicException(801, "The server did not return an access token.");
    }
    if (pj != 0) {
      throw new QuicException(806, "Unsupported token type. Only the Bearer token type is allowed.");
    }

    return "Bearer " + (qy ? PacketUtil.h(3, nv) : nv);
  }

  public string BuildAuthorizationUrl() {
    if (IsEmpty(oa)) {
      throw new QuicException(803, "The ClientId property must be set before calling this method.");
    }

    CharBuffer url = new CharBuffer();
    string result;
    if (pq == 4) {
      url.w("https://login.microsoftonline.com/common/adminconsent?");
      AddRequestParam("client_id", oa);
      AddRequestParam("redirect_uri", pb);
      AddRequestParam("state", pr);
      for (int index = 0; index < oz.Count; index++) {
        FormParameter param = (FormParameter)oz[index];
        if (param.w()) {
          url.Nw(param.M());
          url.M('=');
          url.Nw(param.i());
          url.M('&');
        }
      }
      url.NO(url.L() - 1);
      result = url.w();
    } else {
      if (IsEmpty(v)) {
        throw new QuicException(802, "The ServerAuthURL property must be set before calling this method.");
      }

      if (op == 2) {
        RequestDeviceCode();
        if (PacketUtil.uh(GetResponseParam("verification_url"))) {
          result = GetResponseParam("verification_uri");
        } else {
          result = GetResponseParam("verification_url");
        }
      } else {
        url.w(v);
        url.M(v.IndexOf("?", StringComparison.Ordinal) < 0 ? '?' : '&');
        AddRequestParam("client_id", oa);

        if (PacketUtil.uh(ps)) {
          AddRequestParam("response_type", IsFlow(1) ? "token" : "code");
        }
        else {
          AddRequestParam("response_type", ps);
        }

        AddRequestParam("redirect_uri", pb);
        AddRequestParam("scope", nx);
        AddRequestParam("state", pr);
        if (pq == 0 && qt != 0 && FindParam("code_challenge", true) < 0) {
          AddRequestParam("code_challenge", CreateCodeChallenge());
          if (qt == 2) {
            AddRequestParam("code_challenge_method", "S256");
          }
        }

        for (int index = 0; index < oz.Count; index++) {
          FormParameter param = (FormParameter)oz[index];
          if (param.w()) {
            url.Nw(param.M());
            url.M('=');
            url.Nw(param.i());
            url.M('&');
          }
        }
        url.NO(url.L() - 1);
        result = url.w();
      }
    }
    return result;
  }

  public bool GetAllowLaunchBrowser() {
    return y;
  }

  public void ReceiveBulkEvent(int eventId, string first, string second, string third, string fourth, string fifth, string[] names, string[] values, long[] sizes, long[] offsets) {
  }

  public void ReceiveSingleEvent(int eventId, string first, string second, string third, string fourth, string fifth, string sixth, string seventh, long size, long offset) {
  }

  /// <summary>
  /// Starts the embedded web server.
  /// </summary>
  public void StartWebServer() {
    pd.StartServer(pg, GetServerPort());
  }

  /// <summary>
  /// Closes the embedded web server.
  /// </summary>
  public void StopWebServer() {
    pd.ClearEventTarget();
  }

  /// <summary>
  /// Resets the state of the component.
  /// </summary>
  public override void ResetFlow() {
    ResetState();
    SetPostData(ConnectionBase.ak);
    base.ExecuteAction(4);
  }

  /// <summary>
  /// Interrupts the current method.
  /// </summary>
  public override void CancelAuthorization() {
    pp = true;
    base.CancelAuthorization();
  }

  /// <summary>
  /// Validates the access token against the token info service and collects the returned fields.
  /// </summary>
  public void ValidateAccessToken() {
    pu.Clear();
    pt.Clear();
    QuicException error = null;

    try {
      SetPostData(ConnectionBase.ak);
      SendRequest(J + "?access_token=" + GetAccessToken());
      ExecuteAction(1);
    }
    catch (QuicException e) {
      error = e;
    }

    string response = HttpResponseReader.O(GetResponseBytes());
    if (error != null && IsEmpty(response)) {
      throw error;
    }

    string errorText = "";
    response = response.Trim();
    if (response.StartsWith("{", StringComparison.Ordinal)) {
      ph.b();
      ph.i(true);
      ph.x(true);
      ph.Cv(response);
      ph.CQ("/");
      XmlNode node = ph.apf.Z();
      while (node != null) {
        string name = node.h().ToLower(CultureInfo.InvariantCulture);
        string value = node.sh();
        if (name.Equals("error")) {
          errorText = value;
        }
        pt.Add(name);
        pu.Add(value);
        node = node.sX();
      }
    }
    else {
      throw new QuicException(811, "Unexpected response: " + response);
    }

    if (error != null) {
      throw new QuicException(error.M(), errorText);
    }
  }

  protected internal override string ApplyOption(ConfigRequest setting) {
    int index;

    if (setting.t("AuthorizationURL")) {
      if (setting.g()) {
        return ny;
      }
      ny = setting.L();
      nz = IsEmpty(ny);
    }
    else if (setting.t("WebServerHost")) {
      if (setting.g()) {
        return pg;
      }
      pg = setting.L();
    }
    else if (setting.t("ReUseWebServer")) {
      if (setting.g()) {
        return pf.ToString();
      }
      pf = setting.q();
    }
    else if (setting.t("AuthorizationTokenType")) {
      if (setting.g()) {
        return GetTokenType();
      }
      Head(setting.L());
    }
    else if (setting.t("WebServerResponse")) {
      if (setting.g()) {
        return GetSuccessPage();
      }
      Delete(setting.L());
    }
    else if (setting.t("WebServerFailedResponse")) {
      if (setting.g()) {
        return GetFailurePage();
      }
      SetFailurePage(setting.L());
    }
    else if (setting.t("PollingInterval")) {
      if (setting.g()) {
        return pl.ToString();
      }
      pl = setting.P();
    }
    else if (setting.t("BrowserResponseTimeout")) {
      if (setting.g()) {
        return pn.ToString();
      }
      pn = setting.P();
    }
    else if (setting.t("DeviceUserCode") && setting.g()) {
      return GetResponseParam("user_code");
    }
    else if (setting.t("TokenInfoURL")) {
      if (setting.g()) {
        return J ?? "";
      }
      J = setting.w();
    }
    else if (setting.t("ValidateToken")) {
      ValidateAccessToken();
    }
    else if (setting.t("TokenInfoFieldCount")) {
      if (setting.g()) {
        return pt.Count.ToString();
      }
    }
    else if (setting.t("TokenInfoFieldName")) {
      if (setting.g()) {
        return string.Concat(pt[setting.y()]);
      }
    }
    else if (setting.t("TokenInfoFieldValue")) {
      if (setting.g()) {
        return string.Concat(pu[setting.y()]);
      }
    }
    else if (setting.t("JWTCertStoreType")) {
      if (setting.g()) {
        return px.ToString();
      }
      px = setting.P();
    }
    else if (setting.t("JWTCertStore")) {
      if (setting.g()) {
        return py;
      }
      py = setting.L();
    }
    else if (setting.t("JWTCertStorePassword")) {
      if (setting.g()) {
        return pz;
      }
      pz = setting.L();
    }
    else if (setting.t("JWTCertSubject")) {
      if (setting.g()) {
        return qa;
      }
      qa = setting.L();
    }
    else if (setting.t("JWTIssuer")) {
      if (setting.g()) {
        return qc;
      }
      qc = setting.L();
    }
    else if (setting.t("JWTAudience")) {
      if (setting.g()) {
        return U;
      }
      U = setting.L();
    }
    else if (setting.t("JWTSubject")) {
      if (setting.g()) {
        return qb;
      }
      qb = setting.L();
    }
    else if (setting.t("JWTSignatureAlgorithm")) {
      if (setting.g()) {
        return GetJwtSignatureAlgorithm();
      }
      SetJwtSignatureAlgorithm(setting.L());
    }
    else if (setting.t("JWTValidityTime")) {
      if (setting.g()) {
        return qd.ToString();
      }
      qd = setting.P();
    }
    else if (setting.t("")) {
      if (setting.g()) {
        return PurgeInvalidCookies();
      }
      Post(setting.L());
    }
    else if (setting.t("JWTServiceProvider")) {
      if (setting.g()) {
        return qf.ToString();
      }
      qf = setting.P();
    }
    else if (setting.t("JWTPayload")) {
      if (setting.g()) {
        return pw;
      }
    }
    else if (setting.t("JWTXPath")) {
      if (setting.g()) {
        return pi.uR();
      }
      pi.CQ(setting.L());
    }
    else if (setting.t("JWTXText")) {
      if (setting.g()) {
        return pi.ua();
      }
    }
    else if (setting.t("JWTXChildCount")) {
      if (setting.g()) {
        return pi.uv().ToString();
      }
    }
    else if (setting.t("JWTXChildName")) {
      if (setting.g()) {
        index = setting.y();
        if (index >= 0 && index < pi.uv()) {
          return ((XmlNode)pi.uW()[index]).h();
        }
      }
    }
    else if (setting.t("JWTXChildXText")) {
      if (setting.g()) {
        index = setting.y();
        if (index >= 0 && index < pi.uv()) {
          return ((XmlNode)pi.uW()[index]).sh();
        }
      }
    }
    else if (setting.t("JWTXElement")) {
      if (setting.g()) {
        return pi.us();
      }
    }
    else if (setting.t("JWTXParent")) {
      if (setting.g()) {
        return pi.ub();
      }
    }
    else if (setting.t("JWTXSubTree")) {
      if (setting.g()) {
        return pi.ui();
      }
    }
    else if (setting.t("FormVarCount")) {
      if (setting.g()) {
        return qh.U().ToString();
      }
      int count = setting.P();
      qh.J(count);
      qj.J(count);
    }
    else if (setting.t("FormVarValue")) {
      index = setting.y();
      if (!(index < qj.U())) {
        return "";
      }
      if (setting.g()) {
        return qj.w(index);
      }
      qj.w(index, setting.L());
      return "";
    }
    else if (setting.t("FormVarName")) {
      index = setting.y();
      if (!(index < qh.U())) {
        return "";
      }
      if (setting.g()) {
        return qh.w(index);
      }
      qh.w(index, setting.L());
      return "";
    }
    else if (setting.t("Office365Resource")) {
      if (setting.g()) {
        return GetResource();
      }
      SetResource(setting.L());
      return "";
    }
    else if (setting.t("Office365ServiceCapability")) {
      if (setting.g()) {
        return ll;
      }
      ll = setting.L();
      return "";
    }
    else if (setting.t("Office365ServiceAPIVersion")) {
      if (setting.g()) {
        return lP;
      }
      lP = setting.L();
      return "";
    }
    else if (setting.t("Office365ServiceEndpoint")) {
      if (setting.g()) {
        return lk;
      }
      return "";
    }
    else if (setting.t("IncludeEmptyRedirectURI")) {
      if (setting.g()) {
        return ql ? "True" : "False";
      }
      ql = setting.q();
    }
    else if (setting.t("AccessTokenExp") && setting.g()) {
      return GetRemainingPollTime().ToString();
    }
    else if (setting.t("AuthMethod")) {
      if (setting.g()) {
        return qs.ToString();
      }
      qs = setting.P();
    }
    else if (setting.t("CodeChallengeMethod") || setting.t("PKCEChallengeEncoding")) {
      if (setting.g()) {
        return qt.ToString();
      }
      qt = setting.P();
    }
    else if (setting.t("DeviceGrantType")) {
      if (setting.g()) {
        return lv;
      }
      lv = setting.L();
    }
    else if (setting.t("CreateNoWindow")) {
      if (setting.g()) {
        return u.ToString();
      }
      u = setting.q();
    }
    else if (setting.t("EncodeBearerToken")) {
      if (setting.g()) {
        return qy ? "True" : "False";
      }
      qy = setting.q();
    }
    else if (setting.t("ResponseSuccessHeading")) {
      if (setting.g()) {
        return lM;
      }
      lM = setting.w();
      t = "";
    }
    else if (setting.t("ResponseSuccessMessage")) {
      if (setting.g()) {
        return lX;
      }
      lX = setting.w();
      t = "";
    }
    else if (setting.t("ResponseFailureHeading")) {
      if (setting.g()) {
        return lt;
      }
      lt = setting.w();
      pk = "";
    }
    else if (setting.t("ResponseFailureMessage")) {
      if (setting.g()) {
        return lr;
      }
      lr = setting.w();
      pk = "";
    }
    else if (setting.t("ResponseHelpURL")) {
      if (setting.g()) {
        return lG;
      }
      lG = setting.w();
      ResetResponsePages();
    }
    else if (setting.t("ResponseLicenseURL")) {
      if (setting.g()) {
        return lE;
      }
      lE = setting.w();
      ResetResponsePages();
    }
    else if (setting.t("ResponseCompanyURL")) {
      if (setting.g()) {
        return lA;
      }
      lA = setting.w();
      ResetResponsePages();
    }
    else if (setting.t("ResponseProductURL")) {
      if (setting.g()) {
        return lJ;
      }
      lJ = setting.w();
      ResetResponsePages();
    }
    else if (setting.t("ResponseProductImage")) {
      if (setting.g()) {
        return li;
      }
      li = setting.w();
      ResetResponsePages();
    }
    else if (setting.t("ResponseCompanyImage")) {
      if (setting.g()) {
        return lF;
      }
      lF = setting.w();
      ResetResponsePages();
    }
    else if (setting.t("Microsoft365AdminConsentTenant") && setting.g()) {
      return lS;
    }
    else if (setting.t("Microsoft365AdminConsentError") && setting.g()) {
      return lb;
    }
    else if (setting.t("Microsoft365AdminConsentErrorDesc") && setting.g()) {
      return lw;
    }
    else if (setting.t("Username") || setting.t("PasswordGrantUsername")) {
      if (setting.g()) {
        return oc;
      }
      oc = setting.w();
    }
    else if (setting.t("IncludeClientCredsInBody")) {
      if (setting.g()) {
        return qz.ToString();
      }
      qz = setting.q();
    }
    else if (setting.t("PKCEVerifier")) {
      if (setting.g()) {
        return GetPkceVerifier();
      }
      SetPkceVerifier(setting.L());
    }
    else {
      return base.ApplyOption(setting);
    }

    return "";
  }

  internal override void WaitForTimeout(int timeout) {
    try {
      base.WaitForTimeout(timeout);
    }
    finally {
      if ((object)DictionaryUtil.O() == (object)bg && !pe.a()) {
        pe.O();
      }
    }
  }

  private void WaitForRequestHandled() {
    lock (((ConnectionBase)this).R) {
      DictionaryUtil.J(((ConnectionBase)this).R);
      while (!pe.a()) {
        DictionaryUtil.c(((ConnectionBase)this).R, 20);
      }
      DictionaryUtil.J(((ConnectionBase)this).R);
    }
  }

  private void ResetResponsePages() {
    t = "";
    pk = "";
  }

  private string BuildResponsePage(string title, string message) {
    string productIcon = "";
    string logo = "";
    string help = lG.Length > 0 ? "            <a href=\"" + lG + "\" target=\"_blank\">Help</a>\n" : "";
    string license = lE.Length > 0 ? "            <a href=\"" + lE + "\" target=\"_blank\">License</a>\n" : "";
    string page;

    if (li.Length > 0) {
      productIcon = "            <div class=\"product-icon\">\n              <a href=\"" + lJ + "\">\n                " + GetProductImageTag() + "\n              </a>\n            </div>\n";
    }

    if (lF.Length > 0) {
      logo = "            <div class=\"logo\">\n              <a href=\"" + lA + "\">\n                " + GetAuthorization() + "\n              </a>\n            </div>\n";
    }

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

  internal void LogRequestData(string connection, string request) {
    if (!(bg == null || (object)DictionaryUtil.O() == (object)bg)) {
      pe.c(connection, request);
      WaitForRequestHandled();
      return;
    }

    // Parse the query string sent with request from browser
    string path = request;
    string query = "";
    int queryStart = request.IndexOf("?", StringComparison.Ordinal);
    if (queryStart > 0) {
      path = PacketUtil.CJ(request, 0, queryStart);
      query = PacketUtil.ii(request, queryStart + 1);
    }

    bool success = false;
    StringList pairs = new StringList();
    SplitInto(query, "&", pairs);
    oz.Clear();
    StringList pair = new StringList();
    for (int index = 0; index < pairs.U(); index++) {
      pair.O();
      SplitInto(pairs.w(index), "=", pair);
      if (pair.U() == 2) {
        pair.w(1, PacketUtil.t(pair.w(1)));
        oz.Add(new FormParameter(pair.w(0), pair.w(1), false));
      }
    }

    bool stateMatches = IsEmpty(pr) || pr.Equals(GetResponseParam("state"));

    if (pq == 4) {
      for (int index = 0; stateMatches && index < oz.Count; index++) {
        string name = ((FormParameter)oz[index]).M().ToLower(CultureInfo.InvariantCulture);
        string value = ((FormParameter)oz[index]).i();
        if (name.Equals("tenant")) {
          lS = value;
        }
        else if (name.Equals("admin_consent")) {
          success = PacketUtil.iy(value, "true");
          qk = success;
        }
        else if (name.Equals("error")) {
          lb = value;
        }
        else if (name.Equals("error_description")) {
          lw = value;
        }
      }
    } else if (IsFlow(1)) {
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
          "              var getUrl = '" + (pd.IsSocksVersionSet() ? "https://" : "http://") + pd.GetLocalHost() + ":" + pd.GetLocalPort() + "/nsoftwareURLFragmentResolver?' + para\n" +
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
        pd.SendBytes((object)connection, PacketUtil.uD(resolverResponse));
        return;
      }

      path = "/";
      for (int index = 0; stateMatches && index < oz.Count; index++) {
        string name = ((FormParameter)oz[index]).M().ToLower(CultureInfo.InvariantCulture);
        string value = ((FormParameter)oz[index]).i();
        if (name.Equals("access_token")) {
          ConfigureProxy(value);
          success = true;
        }
        else if (name.Equals("refresh_token")) {
          SetRefreshToken(value);
        }
        else if (name.Equals("token_type")) {
          Head(value);
        }
        else if (name.Equals("expires_in")) {
          SetExpiresIn(value);
        }
        else if (name.Equals("code")) {
          SetRange(value);
        }
      }
    } else {
      for (int index = 0; stateMatches && index < oz.Count; index++) {
        if (EqualsIgnoreCase(((FormParameter)oz[index]).M(), "code")) {
          l = ((FormParameter)oz[index]).i();
          success = true;
          break;
        }
      }
    }

    bool notFound = !(path == null || path.Equals("/"));

    if (t.Length == 0) {
      t = BuildResponsePage(lM, lX);
    }

    if (pk.Length == 0) {
      pk = BuildResponsePage(lt, lr);
    }

    // Generate HTTP response to browser
    string[] headers = new string[1];
    headers[0] = "Content-Type: text/html\r\n";
    string[] body = new string[1];
    body[0] = success ? t : pk;

    if (notFound) {
      headers[0] = "HTTP/1.1 404 Not Found\r\nConnection: Close\r\n";
      body[0] = "Not Found";
    }

    LogInfo("Redirecting to the embedded web server with the request path: " + path);
    RaiseSendResponse(path, query, headers, body);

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
    pd.SendBytes((object)connection, PacketUtil.up(response));
    pd.CloseConnection((object)connection);

    if (!notFound) {
      pd.SetRunning(false);
      ((ListenerBase)pd).GetServerCaCerts();
    }
  }

  /* Give the user a chance to set or modify the html which is returned to the
     browser as a result of being redirected to the embedded web server.*/
  public void RaiseSendResponse(string path, string query, string[] headers, string[] body) {
    if (nt != null) {
      nt.i(path, query, headers, body);
    }
  }

  /* Give the user the chance to modify the authorization url or the browser command */
  public void RaiseLaunchBrowser(string[] url, string[] command) {
    if (nt != null) {
      nt.w(url, command);
    }
  }

  public override void OnStatusReceived(int code, string description) {
    if (nt != null) {
      nt.H(code, description);
    }
  }

  public override void ForwardHeader(string first, int code, string second, string third) {
    if (nt != null) {
      nt.i(first, code, second);
    }
  }

  public override void ForwardFlags(string text, bool[] flags) {
    if (nt != null) {
      nt.r(text, flags);
    }
  }

  public override void OnHeaderReceived(int code, string text) {
    base.OnHeaderReceived(code, text);
    if (nt != null) {
      nt.D(code, text);
    }
  }

  public override void ForwardPair(string first, string second) {
    if (nt != null) {
      nt.L(first, second);
    }
  }

  public override void ForwardRecord(string first, string second, string third, string fourth, string fifth, bool flag) {
    if (nt != null) {
      nt.s(first, second, third, fourth, fifth, flag);
    }
  }

  public override void OnDataReceived(int direction) {
    if (direction == 1 && nt != null) {
      nt.D(direction);
    }
  }

  public override void ForwardBlob(int direction, long position, int length, byte[] data) {
    if (direction == 1 && nt != null) {
      nt.M(direction, position, length, data);
    }
  }

  public override void OnRequestComplete(int direction) {
    if (direction == 1 && nt != null) {
      nt.w(direction);
    }
  }

  public override void OnErrorReceived(int code, string description) {
    if (nt != null) {
      nt.J(code, description);
    }
  }

  public override void ForwardNamedValue(string name, int code, string value) {
    if (nt != null) {
      nt.M(name, code, value);
    }
  }

  public override void ForwardTriple(int code, string first, string second) {
    if (nt != null) {
      nt.c(code, first, second);
    }
  }

  private sealed partial class ProcessErrorCollector {
    public void OnErrorDataReceived(object sender, DataReceivedEventArgs e) {
      if (!string.IsNullOrEmpty(e.Data)) {
        w.Append(e.Data + Environment.NewLine);
      }
    }
  }
}
}
