using System;
using System.Collections;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

namespace App.Cryptography {
  internal partial class ConnectionServer : ListenerBase {
    /// <summary>
    /// Starts the server by setting up its initial state.
    /// </summary>
    public override void Start() {
      Initialize();
    }

    /// <summary>
    /// Sets up the initial state.
    /// </summary>
    private void Initialize() {
      // Default client limit should be 100,000.
      maxConnections = 100000;

      isStopping = false;
      isActive = false;
      securityContext = new SecurityContext();
      dhGroupBits = 2048;
      connections = new Hashtable();
      pendingRemovals = new ObjectList();
      keyData = ConnectionBase.ak;
      enabled = false;
      logLevel = 0;
      connectionTimeout = 0;
      maxLineLength = 2048;
      // The log level on the base object starts at zero, matching logLevel.
      OnBytesSent(0);

      // The buffer sizes are raised only when the version check returns 6 or more; otherwise the
      // base defaults stay.
      bool isLessThanNet46 = NtlmProviderBase.O() < 6;
      if (!isLessThanNet46) {
        SetInBufferSize(65536);
        SetOutBufferSize(16384);
      }

      I = false;

      l = true;
    }

    /// <summary>
    /// Disposes the object.
    /// </summary>
    /// <param name="disposing">
    /// true if the object is being disposed explicitly.
    /// </param>
    public override void ReleaseReferences(bool disposing) {
      // Connections are dropped only on explicit disposal and when the F flag is not set;
      // finalizer-driven disposal skips this.
      bool flag = !disposing || ((ConnectionBase)this).IsDisposed;

      if (!flag) {
        ClearEventTarget();
      }

      base.ReleaseReferences(disposing);
    }

    /// <summary>
    /// Passes a name to the specified connection.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="debug"></param>
    public virtual void SetConnectionName(object o, string debug) {
      GetConnection(o).ReceiveFile(debug);
    }

    /// <summary>
    /// Sends data to the specified connection.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="data"></param>
    public void SendBytes(object o, byte[] data) {
      GetConnection(o).SendNonEmpty(data);
    }

    /// <summary>
    /// Queues data for the specified connection.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="data"></param>
    public void QueueBytes(object o, byte[] data) {
      GetConnection(o).SendBytes(data);
    }

    /// <summary>
    /// Sends text data to the specified connection.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="text"></param>
    public virtual void SendString(object o, string text) {
      QueueBytes(o, PacketUtil.id(text, ((ConnectionBase)this).V()));
    }

    /// <summary>
    /// Disconnects the specified connection.
    /// </summary>
    /// <param name="o"></param>
    public virtual void CloseConnection(object o) {
      GetConnection(o).ConnectInternal(false);
    }

    /// <summary>
    /// Disconnects all sockets attached to this server.
    /// </summary>
    public virtual void ClearEventTarget() {
      // The stopping flag is set under the shared lock so a second concurrent call returns at once
      // instead of tearing down twice.
      lock (((ConnectionBase)this).R) {
        if (isStopping)
          return;

        isStopping = true;

        // A failure while stopping the listener is ignored so the existing connections are still
        // closed.
        try {
          SetListening(false); 
        }
        catch (QuicException) { }
      }

      try {
        // Pending removals are drained until their count catches up with the table size before the
        // forced close begins.
        while (pendingRemovals.Count < DictionaryUtil.K(connections))
          e();

        // Keys are iterated over a copy because closing a connection removes it from the live
        // table during the loop.
        Hashtable ec = (Hashtable) connections.Clone();
        IEnumerator keys = DictionaryUtil.N(ec);

        while (keys.MoveNext()) {
          object oj = keys.Current;
          object oc = null;
          lock (((ConnectionBase)this).R) {
            // The live table is checked again under the lock, since a connection may have left
            // after the copy was taken.
            oc = DictionaryUtil.q(connections, oj);
          }

          if (oc != null && oc is ProxiedSocket)
            ((ProxiedSocket) oc).ConnectCore(false, false);
        }

        // After forcing closes, this waits until every connection has removed itself; it does not
        // return while any entry remains.
        while (DictionaryUtil.K(connections) > 0)
          e();

        pendingRemovals.Clear();
      }
      finally {
        // The flag is always cleared, even on failure, so a later stop can run again.
        isStopping = false;
      }
    }

    public override void OnSslStateChanged(bool value) {
      isActive = value;
    }

    public override bool IsSslNegotiated() {
      bool active = isActive;
      return active;
    }

    /// <summary>
    /// Gets or sets a server property and returns its string value.
    /// </summary>
    /// <param name="ws"></param>
    /// <returns></returns>
    protected internal override string ApplyOption(ConfigRequest ws) {
      // Each branch either returns the current value when the request is a get, or applies the new
      // value and falls through to return an empty string.
      if (ws.t("MaxConnections")) {
        if (ws.g())
          return "" + GetAllowWeakDhKeys();

        SetMaxConnections(ws.P());
      }
      else if (ws.t("MaxLineLength") || ws.t("DefaultMaxLineLength")) { 
        if (ws.g())
          return "" + GetMaxLineLength2();

        SetMaxLineLength2(ws.P());
      }
      else if (ws.t("PreferredDHGroupBits")) { 
        if (ws.g())
          return "" + dhGroupBits;

        dhGroupBits = ws.P();
      }
      else if (ws.t("SSLProvider")) { 
        if (ws.g())
          return GetSslProviderLabel() ?? "";

        SetSslProviderByName(ws.L());
      } 
      else if (ws.t("SSLCipherStrength")) {
        if (ws.g())
          return "" + GetCipherStrength();

        SetCipherStrength(ws.P());
      }
      else if (ws.t("SSLEnabledProtocols")) {
        if (ws.g())
          return "" + GetSslEnabledProtocols();

        SetSslEnabledProtocols(ws.P());
      }
      else if (ws.t("SSLEnabledCipherSuites") || ws.t("DefaultSSLEnabledCipherSuites")) {
        // With a connection ID the cipher-suite setting targets that single connection; without
        // one it targets the listener default that new connections copy.
        if (!PacketUtil.uh(ws.f())) {

          SocketConnection wn = (SocketConnection) GetConnection(ws.f());

          if (ws.g())
            return wn.GetLabel();

          wn.SetLabel(ws.L());
        }
        else {
          if (ws.g())
            return GetSslAlgorithms();

          SetSslAlgorithms(ws.w());
        }
      }
      else if (ws.t("SSLSecurityFlags")) {
        if (ws.g())
          return "" + GetSecurityFlags();

        SetSecurityFlags(ws.P());
      }
      else if (ws.t("SSLClientMode")) { 
        if (ws.g())
          return "" + GetSslClientMode();

        SetSslClientMode(ws.q());
      }
      else if (ws.t("KeepAlive")) { 
        if (ws.g())
          return "" + IsTcpKeepAlive();

        SetTcpKeepAlive(ws.q());
      }
      else if (ws.t("Linger")) { 
        if (ws.g())
          return "" + GetLinger();

        SetLinger(ws.q());
      }
      else if (ws.t("DefaultConnectionTimeout")) { 
        // This getter returns connectionTimeout, the value set below.
        if (ws.g())
          return "" + GetTls13SigAlgorithms();

        SetConnectionTimeout2(ws.P());
      }
      else if (ws.t("AllowedClients")) { 
        if (ws.g())
          return AcceptLoop();
              
        SetTls13SigAlgorithms(ws.L());
      }
      else if (ws.t("BlockedClients")) { 
        if (ws.g())
          return GetBlockedClients();

        SetCurrentUser(ws.L());
      }
      else if (ws.t("DefaultIdleTimeout")) { 
        if (ws.g())
          return "" + GetIdleTimeout();

        SetIdleTimeout(ws.P());
      }
      else if (ws.t("IdleTimeout")) {
        // IdleTimeout applies only to a named connection; with no ID the request is ignored and an
        // empty string is returned.
        if (!PacketUtil.uh(ws.f())) {

          ProxiedSocket oe = GetConnection(ws.f());

          if (ws.g())
            return "" + oe.t();

          oe.bp(ws.P());
        }
      }
      else if ((ws.t("SSLNegotiatedVersion") || ws.t("SSLNegotiatedCipherEncAlg") || ws.t("SSLNegotiatedCipher") || ws.t("SSLNegotiatedCipherSuite") || ws.t("SSLNegotiatedKeySize") || ws.t("SSLNegotiatedKeyExchange") || ws.t("SSLNegotiatedKeyExchangeSize")) && ws.g()) {

        // Negotiated SSL values exist per connection only, so they are read-only and need a
        // connection ID; otherwise an empty string is returned.
        if (!PacketUtil.uh(ws.f())) {

          ProxiedSocket oe = GetConnection(ws.f());
          return oe.ApplyOption(new ConfigRequest(ws.K()));
        }
      }
      else {
        // return the properties, which belong to the listener
        return base.ApplyOption(ws);
      }
   
      return "";
    }

    /// <summary>
    /// Gets the key block that is passed to new connections.
    /// </summary>
    /// <returns></returns>
    public byte[] GetTls13SupportedGroups() {
      byte[] ke = keyData;
      return ke;
    }

    /// <summary>
    /// Returns whether new connections work in single line mode.
    /// </summary>
    /// <returns></returns>
    public bool GetServerCaCerts() {
      bool ke = enabled;
      return ke;
    }

    /// <summary>
    /// Sets whether new connections work in single line mode.
    /// </summary>
    /// <param name="seb"></param>
    public void Shutdown(bool seb) {
      enabled = seb;
    }

    /// <summary>
    /// Returns a string of the allowed clients property.
    /// </summary>
    /// <returns></returns>
    public string AcceptLoop() {
      string s = allowedClients;
      return s;
    }

    /// <summary>
    /// Sets the string of allowed clients.
    /// </summary>
    /// <param name="s"></param>
    public void SetTls13SigAlgorithms(string s) {
      allowedClients = s;
    }

    /// <summary>
    /// Returns a string of the blocked clients property.
    /// </summary>
    /// <returns></returns>
    public string GetBlockedClients() {
      lock (((ConnectionBase)this).R) {
        string kf = blockedClients;
        return kf;
      }
    }

    /// <summary>
    /// Sets the string of blocked clients.
    /// </summary>
    /// <param name="kj"></param>
    public void SetCurrentUser(string kj) {
      lock (((ConnectionBase)this).R) {
        blockedClients = kj;
      }
    }

    /// <summary>
    /// Returns the log level.
    /// </summary>
    /// <returns></returns>
    public int GetLogLevel() {
      int ll = logLevel;
      return ll;
    }

    /// <summary>
    /// Sets the log level.
    /// </summary>
    /// <param name="ll"></param>
    public virtual void SetLogLevel(int ll) {
      logLevel = ll;
      LogWriter.XX((ll > 0));
    }

    /// <summary>
    /// Returns the amount of time before socket (tcp) timeout.
    /// </summary>
    /// <returns></returns>
    public int GetTls13SigAlgorithms() {
      int timeout = connectionTimeout;
      return timeout;
    }

    /// <summary>
    /// Sets the amount of time before socket (tcp) timeout.
    /// </summary>
    /// <param name="timeout"></param>
    public void SetConnectionTimeout2(int timeout) {
      connectionTimeout = timeout;
    }

    /// <summary>
    /// Returns the amount of idle activity before a connection is closed.
    /// </summary>
    /// <returns></returns>
    public virtual int GetIdleTimeout() {
      int eP = idleTimeout;
      return eP;
    }

    /// <summary>
    /// Sets the amount of idle activity before a connection is closed.
    /// </summary>
    /// <param name="eP"></param>
    public virtual void SetIdleTimeout(int eP) {
      idleTimeout = eP;
    }

    /// <summary>
    /// Returns the maximum allowed line length.
    /// </summary>
    /// <returns></returns>
    public int GetMaxLineLength2() {
      int ld = maxLineLength;
      return ld;
    }

    /// <summary>
    /// Sets the maximum allowed line length.
    /// </summary>
    /// <param name="ld"></param>
    public void SetMaxLineLength2(int ld) {
      maxLineLength = ld;
    }

    /// <summary>
    /// The check reads the count without the lock, so it can be briefly stale under concurrent
    /// accepts.
    /// </summary>
    protected internal override bool HasCapacity() {
      return connections.Count < maxConnections;
    }

    /// <summary>
    /// Starts/stops the connection engine.
    /// </summary>
    /// <param name="start"></param>
    public override void SetListening(bool start) {
      // Certificate, TLS 1.3 and cipher checks run only when starting and only when
      // IsSocksVersionSet is true; stopping never throws here.
      if (start && IsSocksVersionSet()) {
        // make sure the engine has a valid certificate before we start...
        if (GetServerCertificate() == null) {
          string debug = "A valid certificate is required before the server can be activated.";
          throw new QuicException(282, debug);
        }

        // TLS 1.3 is required only when both bits of 12288 are set, and only with provider 1.
        if (sslProvider == 1 && (GetSslEnabledProtocols() & 12288) == 12288) {
          if (!IsTls13Supported()) {
            throw new QuicException(202, "TLS1.3 is not supported on the current version of Windows.");
          }
        }

        ProxiedSocket.ValidateCipherSuites(((ConnectionBase)this).UsesInternalSecurityApi(), GetSslAlgorithms());
      }

      base.SetListening(start);
    }


    /// <summary>
    /// Attempts to create a new connection for the specified socket. 
    /// </summary>
    /// <param name="sk"> The connecting socket </param>
    /// <returns> true if the connection proceeds normally, false if it should be immediately closed. </returns>
    protected internal override bool TryAcceptConnection(Socket sk) {
      // The initial capacity check is overwritten on the next line, so this method admits clients
      // by the block and allow lists only; the limit applies through HasCapacity, which the
      // listener base consults.
      bool[] allowed = new bool[] { connections.Count < maxConnections };
      // A host on both lists is refused, because the block check runs first and short-circuits the
      // allow check.
      allowed[0] = !IsAddressBlocked(DictionaryUtil.f(sk))
      && IsAddressAllowed(DictionaryUtil.f(sk));

      // The observer receives the same array and may flip allowed[0], so its decision overrides
      // both lists.
      NotifyAccept(DictionaryUtil.f(sk), DictionaryUtil.x(sk), allowed);

      if (allowed[0]) {
        // The session ID joins the socket hash code with the clock value, so the same socket
        // reused later still gets a distinct key in the connections table.
        string sessionID = string.Concat(sk.GetHashCode(), SystemClock.L());
        ProxiedSocket oe = CreateConnection(sk, sessionID);

        // Every listener setting is copied onto the new connection before it is stored or run, so
        // a pool thread never sees a half-configured connection.
        oe.SetKeepReading(false);
        oe.OnBytesSent(GetLogLevel());
        oe.SetConnectionTimeout(GetTls13SigAlgorithms());
        oe.SetPreamble(GetTls13SupportedGroups());
        oe.SetSingleLineMode(GetServerCaCerts());
        oe.SetMaxLineLength(GetMaxLineLength2());
        oe.SetLinger(GetLinger());
        oe.SetTcpNoDelay(GetTcpNoDelay());
        oe.SetKeepAliveTime(GetKeepAliveTime());
        oe.SetTcpKeepAlive(IsTcpKeepAlive());
        oe.SetOutBufferSize(GetOutBufferSize());
        oe.SetInBufferSize(GetInBufferSize());
        oe.SetCloseStreamAfterTransfer(GetCloseStreamAfterTransfer());
        oe.SetMaxTransferRate(GetMaxTransferRate());
        ((ConnectionBase)oe).N(((ConnectionBase)this).o());
        oe.L(((ConnectionBase)this).V());
        oe.o(O());
        oe.I(((ServerContext)this).Y());
        oe.SetKeepAliveInterval(GetKeepAliveInterval());
        oe.SetBlocking(IsBlocking());
        oe.M(ay);
        oe.SetSslProviderName(GetSslProviderName());
        oe.SetCipherStrength(GetCipherStrength());
        oe.SetSslAlgorithms(GetSslAlgorithms());
        oe.SetSslEnabledProtocols(GetSslEnabledProtocols());
        oe.SetTls12SupportedGroups(GetTls12SupportedGroups());
        oe.SetTls13SupportedGroups(((ProxiedSocket)this).GetTls13SupportedGroups());
        oe.SetTls13KeyShareGroups(GetTls13KeyShareGroups());
        oe.SetTls13SigAlgorithms(base.GetTls13SigAlgorithms());
        oe.SetSecurityFlags(GetSecurityFlags());
        oe.SetReuseSslSession(GetReuseSslSession());
        oe.SetSocksVersion(GetSocksVersion());
        oe.SetSslProviderName(GetSslProviderName());
        // Accepted connections always act as the server side, whatever SSLClientMode the listener
        // holds.
        oe.SetSslClientMode(false);
        oe.SetServerCertificate(GetServerCertificate());
        oe.SetServerCaCerts(((ProxiedSocket)this).GetServerCaCerts());
        oe.OnSslStateChanged(IsSslNegotiated());
        oe.CopyIncludeCertChainFrom(this);
        oe.SetEnableRenegotiation(GetEnableRenegotiation());
        // The listener's preferred DH group size is passed through this field as shown.
        oe.inBufferSizeValue = dhGroupBits;
        oe.bp(GetIdleTimeout());
        oe.SetAllowPlatformAes(GetAllowPlatformAes());
        oe.SetLogSslPackets(GetLogSslPackets());
        oe.SetAllowWeakDhKeys(base.GetAllowWeakDhKeys());
        oe.SetSslKeyLogFile(GetSslKeyLogFile());
        oe.SetSslCertFilter(GetSslCertFilter());
        oe.SetSslProvider(GetSslProvider());

        // The connection is registered before its worker is queued, so lookups by session ID made
        // during its run already succeed.
        DictionaryUtil.M(connections, sessionID, oe);

        // Each connection runs on its own pool thread; TryAcceptConnection returns without waiting
        // for it.
        ThreadPool.QueueUserWorkItem(new WaitCallback(RunConnection), oe);
      }

      bool or = allowed[0];
      
      return or;
    }

    /// <summary>
    /// Runs a connection on a pool thread.
    /// </summary>
    /// <param name="o"></param>
    protected internal virtual void RunConnection(object o) {
      // Culture setup is best effort: an unknown culture name is swallowed so the connection still
      // runs with the thread's default culture.
      try {
        if (!PacketUtil.uh(((ServerContext)this).Y()))
          System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(((ServerContext)this).Y());

        if (!PacketUtil.uh(O()))
          System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(O());

      }
      catch {
      }

      SocketConnection wn = (SocketConnection) o;
      object qq = wn.g();

      // Monitor.Enter with lockTaken guarantees the lock is released in finally only if it was
      // actually acquired, even if Enter is interrupted.
      bool lockTaken = false;
      try {
        Monitor.Enter(qq, ref lockTaken);
        // The connection runs while holding its own lock object, so other calls that lock the same
        // object wait until it finishes.
        wn.ConnectCore(true, false);
      }
      finally {
        if (lockTaken) {
          Monitor.Exit(qq);
        }
      }
    }

    /// <summary>
    /// Creates a connection for the specified socket.
    /// </summary>
    /// <param name="sk"></param>
    /// <param name="sessionID"></param>
    /// <returns></returns>
    protected internal virtual ProxiedSocket CreateConnection(Socket sk, string sessionID) {
      SocketConnection wn = new SocketConnection(this, sk, ((ConnectionBase)this).R, sessionID);
      wn.SetCredentials(securityContext);

      return wn;
    }


    /// <summary>
    /// Sets the maximum number of clients that can connect to this server.
    /// </summary>
    /// <param name="na"></param>
    public void SetMaxConnections(int na) {
      lock (((ConnectionBase)this).R) {
        maxConnections = na;
      }
    }

    /// <summary>
    /// Returns the maximum number of clients that can connect to this server.
    /// </summary>
    /// <returns></returns>
    public int GetAllowWeakDhKeys() {
      bool lockTaken = false;
      int ad;
      object syncRoot = ((ConnectionBase)this).R;
      try {
        Monitor.Enter(syncRoot, ref lockTaken);
        ad = maxConnections;
      }
      finally {
        if (lockTaken) {
          Monitor.Exit(syncRoot);
        }
      }
      return ad;
    }

    /// <summary>
    /// Returns the connection for a given connection id.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    protected internal ProxiedSocket GetConnection(object o) {
      object oc = null;
      
      bool lockTaken = false;
      object syncRoot = ((ConnectionBase)this).R;
      try {
        Monitor.Enter(syncRoot, ref lockTaken);
        oc = DictionaryUtil.q(connections, o);
      }
      finally {
        if (lockTaken) {
          Monitor.Exit(syncRoot);
        }
      }
      // An unknown or already removed ID throws with code 126 instead of returning null.
      if (oc == null)
        throw new QuicException(126, "Invalid connectionID.");

      ProxiedSocket oe = (ProxiedSocket) oc;
      return oe;
    }


    /// <summary>
    /// Returns whether a string is a host name rather than an IP address.
    /// </summary>
    public bool IsHostName(string host) {
      // Any colon marks an IPv6 literal, so it is never treated as a host name.
      if (host.Contains(":")) {
        // include IPv6
        return false;
      }

      int i = 0;

      while (i < host.Length) {
        if (
        (host[i] >= 'a' && host[i] <= 'z') ||
        (host[i] >= 'A' && host[i] <= 'Z') ||
        (host[i] == '-')
        ) {
          return true;
        }
        i++;
      }
      return false;
    }


    
    /// <summary>
    /// Returns whether or not the host is listed in the allowed client list.
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    public bool IsAddressAllowed(string host) {
      string[] sf;
      int i;
      string s;
      string[] sfs;
      int  j;  

      // A null, blank or "*" allow list admits every host.
      if (allowedClients == null || allowedClients.Equals("*") || allowedClients.Trim().Equals(""))
        return true;

      sf = PacketUtil.P(allowedClients, ",");

      for (i = 0; i < sf.Length; i++) {
        s = sf[i].Trim();

        if (HostMatcher.D(host, s))
          return true;

        // Host-name entries are also resolved and compared to the address, so a name matches the
        // client's literal IP.
        if (IsHostName(s)) {
          sfs = DictionaryUtil.R(s);

          for (j = 0; j < sfs.Length; j++) {
            if (sfs[j].ToString().Equals(host))
              return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Returns whether or not the host is listed in the blocked client list.
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    public bool IsAddressBlocked(string host) {
      string boom = GetBlockedClients();

      // An empty block list blocks nothing.
      if (PacketUtil.uh(boom))
        return false;

      string[] sf = PacketUtil.P(boom, ",");
      int i;
      string s;
      string[] sfs;
      int j;

      for (i = 0; i < sf.Length; i++) {
        s = sf[i].Trim();
        if (HostMatcher.D(host, s))
          return true;

        if (IsHostName(s)) {
          sfs = DictionaryUtil.R(s);
          for (j = 0; j < sfs.Length; j++) {
            if (sfs[j].ToString().Equals(host))
              return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Lets the observer decide whether to allow connections from this host address.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="port"></param>
    /// <param name="connResult"></param>
    protected internal virtual void NotifyAccept(string host, int port, bool[] connResult) {
      if (socketObserver != null)
        socketObserver.H(host, port, connResult);
    }


    /// <summary>
    /// This method is called from a connection object when a connection is closed.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="code"></param>
    /// <param name="debug"></param>
    public void DropConnection(object o, int code, string debug) {
      // A zero code marks the connection for later removal and keeps it in the table; a nonzero
      // code removes it right after the observer is told.
      if (connections.ContainsKey(o)) {
        if (code == 0)
          lock (((ConnectionBase)this).R)
            pendingRemovals.Add(o);

        NotifyDisconnect((string) o, code, debug);

        lock (((ConnectionBase)this).R)
          if (code != 0 && connections.ContainsKey(o))
            connections.Remove(o);
      }
    }

    /// <summary>
    /// This method is called when a connection's disconnect needs to be reported.
    /// </summary>
    /// <param name="sectionName"></param>
    /// <param name="layer"></param>
    /// <param name="debug"></param>
    protected internal virtual void NotifyDisconnect(string sectionName, int layer, string debug) {
      if (socketObserver != null)
        socketObserver.w(sectionName, layer, debug);
    }

    /// <summary>
    /// Reports data sent or received by a connection.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="mdz"></param>
    /// <param name="send"></param>
    public void SendToConnection(object o, byte[] mdz, bool send) {
      NotifyData((string) o, mdz, send);
    }

    /// <summary>
    /// This method is called when a connection's data needs to be reported.
    /// </summary>
    /// <param name="sectionName"></param>
    /// <param name="data"></param>
    /// <param name="send"></param>
    protected internal virtual void NotifyData(string sectionName, byte[] data, bool send) {
      if (socketObserver != null)
        socketObserver.D(sectionName, data, send);
    }

    /// <summary>
    /// This method is called from a connection object when a connection is removed from this server.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="code"></param>
    /// <param name="debug"></param>
    public void FinishConnection(object o, int code, string debug) {
      // FinishConnection removes the entry under the lock and also clears it from pendingRemovals,
      // which the stop loops count on.
      if (connections.ContainsKey(o)) {
        NotifyClose((string) o, code, debug);
        bool lockTaken = false;
        object syncRoot = ((ConnectionBase)this).R;
        try {
          Monitor.Enter(syncRoot, ref lockTaken);
          if (pendingRemovals.Contains(o))
            pendingRemovals.RemoveItem(o);
          connections.Remove(o);
        }
        finally {
          if (lockTaken) {
            Monitor.Exit(syncRoot);
          }
        }
      }
    }

    /// <summary>
    /// This method is called when a connection is removed from the server and the disconnect needs to be reported.
    /// </summary>
    /// <param name="sectionName"></param>
    /// <param name="layer"></param>
    /// <param name="debug"></param>
    protected internal virtual void NotifyClose(string sectionName, int layer, string debug) {
      if (socketObserver != null)
        socketObserver.J(sectionName, layer, debug);
    }

    /// <summary>
    /// Reports that a connection is to be removed.
    /// </summary>
    /// <param name="o"></param>
    public void RemoveFromQueue(object o) {
      NotifyRemove((string) o);
    }

    /// <summary>
    /// This method is called when a connection is to be removed.
    /// </summary>
    /// <param name="sectionName"></param>
    public virtual void NotifyRemove(string sectionName) {
      if (socketObserver != null)
        socketObserver.w(sectionName);
    }

    /// <summary>
    /// This method is called from a connection to log a message.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="windows"></param>
    /// <param name="debug"></param>
    public void LogConnection(object o, int windows, string debug) {
      NotifyLog((string) o, windows, debug);
    }

    /// <summary>
    /// This method is called when a message needs to be logged for a connection.
    /// </summary>
    /// <param name="sectionName"></param>
    /// <param name="layer"></param>
    /// <param name="debug"></param>
    protected internal virtual void NotifyLog(string sectionName, int layer, string debug) {
      if (socketObserver != null) {
        // The connection ID is prefixed to the message so log lines from different connections can
        // be told apart.
        socketObserver.L(sectionName, layer, sectionName + ": " + debug);
      }
    }

    /// <summary>
    /// This method is called to log a message of the server itself.
    /// </summary>
    /// <param name="layer"></param>
    /// <param name="debug"></param>
    public override void OnError(int layer, string debug) {
      // Server-level messages use "0" as their connection ID.
      NotifyLog("0", layer, debug);
    }


    /// <summary>
    /// Passes a message of a connection to the event sink.
    /// </summary>
    /// <param name="o"></param>
    /// <param name="info"></param>
    public virtual void WriteEvent(object o, string info) {
      if (eventSink != null)
        eventSink.l((string) o, info);
    }

    /// <summary>
    /// Passes a transfer of a connection to the event sink.
    /// </summary>
    public virtual void NotifyTransfer(object o, byte[] data, string first, string second, string third, bool[] result) {
      if (eventSink != null)
        eventSink.m((string) o, data, first, second, third, result);
    }

    /// <summary>
    /// Passes a request of a connection to the event sink.
    /// </summary>
    public virtual void NotifyRequest(object o, string first, string second, int[] numbers, string[] values1, string[] values2, string[] values3) {
      if (eventSink != null)
        eventSink.Q((string) o, first, second, numbers, values1, values2, values3);
    }

    internal override void WaitForTimeout(int layer) {
      base.WaitForTimeout(layer);

      // Iterating a copy lets connections leave the table while timeouts are processed.
      Hashtable ec = (Hashtable) connections.Clone();
      IEnumerator keys = DictionaryUtil.N(ec);

      while (keys.MoveNext()) {
        ProxiedSocket oe = (ProxiedSocket) DictionaryUtil.q(ec, keys.Current);

        // Only connections with a positive idle timeout are checked.
        bool condition = oe == null || !(oe.t() > 0);

        if (condition)
          continue;

        oe.WaitForTimeout(layer);
      }
    }
  }

  internal sealed partial class KerberosLogger : LoggerBase {
    public KerberosLogger(object t, object r, HttpRequester p1) : base(t, r) {
      logger = null;
      logger = p1;
    }

    public override void LogEvent(int layer, string start, string info) {
      if (logger != null)
        logger.LogAt(layer, "[Kerberos] " + start, "Kerberos");
    }

    public override void LogDetail(int layer, string end) {
      // Detail messages always log at level 3 regardless of the given layer, which appears as the
      // direction.
      if (logger != null)
        logger.LogAt(3, "[Kerberos] Direction: " + layer + ", Description: " + end, "Kerberos");
    }

    public void Detach() {
      logger = null;
    }
  }

  internal sealed partial class WebServer : ConnectionServer {

    // sets whether or not requests are collected.
    public void SetRunning(bool k) {
      running = k;
    }

    // returns whether or not requests are collected.
    public bool GetDefaultHost() {
      bool r9 = running;
      return r9;
    }

    // starts the server
    public void StartServer(string path, int port) {
      // Stopping first lets StartServer be called again on a running server.
      ClearEventTarget();

      ResetConnectPhase();

      if (!PacketUtil.uh(path)) {
        SetLocalHost(path);
      }

      Shutdown(true);

      SetListening(true);

      SetReadEnabled(true);
    }

    /// <summary>
    /// Stops the server and waits until it is disconnected.
    /// </summary>
    public void ClearEventTarget() {
      running = false;

      SetReadEnabled(false);

      ConnectCore(false, false);

      // This loops until the base reports disconnected, waiting 20 per pass, so it blocks for as
      // long as disconnection takes.
      while (!IsDisconnected())
      {
          M.e();
          WaitForTimeout(20);
      }

      SetListening(false);
    }

    protected internal override void NotifyData(string label, byte[] data, bool send)
    {
        // Data is recorded only while running and only when non-empty.
        bool flag = running && data.Length > 0;

        if (flag)
        {
          F.V(data);
          if (send){

            if (F.R("GET ")) {
                  // The request needs more than five characters and a space after index 5, so "GET
                  // /a HTTP" yields "/a"; a GET without that is dropped.
                  if (F.L() > 5 && F.y(" ", 5) >= 0) {
                      F.h(4, F.f(" "));
              
                      M.LogRequestData(label, F.w());
                  }
                  else {
                      return;
                  }
            }
            // Non-GET data and parsed requests both clear the buffer before the next chunk.
            F.J();
          }
        }          
    }

    
    /// <summary>
    /// The web variant ignores the client limit.
    /// </summary>
    protected internal override bool HasCapacity()
    {
        bool flag = true;
        return flag;
    }

    protected internal override void NotifyAccept(string textMessage, int layer, bool[] allowed) {
      // Every client is admitted; the allow and block lists and the observer are bypassed.
      allowed[0] = true;
    }
  }
}
