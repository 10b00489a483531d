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
      requireClientCertificate = false;
      securityContext = new SecurityContext();
      dhGroupBits = 2048;
      connections = new Hashtable();
      connectedIds = new ObjectList();
      defaultEol = ConnectionBase.EmptyBytes;
      defaultSingleLineMode = false;
      logLevel = 0;
      defaultConnectionTimeout = 0;
      defaultMaxLineLength = 2048;
      // The log level on the base object starts at zero, matching logLevel.
      OnBytesSent(0);

      // The buffer sizes are raised only when the version check returns 6 or more; otherwise the
      // base defaults stay.
      bool isLessThanNet46 = NtlmProviderBase.GetFrameworkGeneration() < 6;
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
      // Connections are dropped only on explicit disposal and when the IsDisposed flag is not set;
      // finalizer-driven disposal skips this.
      if (disposing && !((ConnectionBase)this).IsDisposed) {
        DisconnectAll();
      }

      base.ReleaseReferences(disposing);
    }

    /// <summary>
    /// Passes a name to the specified connection.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="fileName"></param>
    public virtual void SendFile(object connectionId, string fileName) {
      GetConnection(connectionId).SendFile(fileName);
    }

    /// <summary>
    /// Sends data to the specified connection.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="data"></param>
    public void SendBytes(object connectionId, byte[] data) {
      GetConnection(connectionId).SendNonEmpty(data);
    }

    /// <summary>
    /// Queues data for the specified connection.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="data"></param>
    public void QueueBytes(object connectionId, byte[] data) {
      GetConnection(connectionId).SendNonEmpty(data);
    }

    /// <summary>
    /// Sends text data to the specified connection.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="text"></param>
    public virtual void SendString(object connectionId, string text) {
      QueueBytes(connectionId, PacketUtil.Encode(text, ((ConnectionBase)this).GetCharsetName()));
    }

    /// <summary>
    /// Disconnects the specified connection.
    /// </summary>
    /// <param name="connectionId"></param>
    public virtual void CloseConnection(object connectionId) {
      GetConnection(connectionId).ConnectInternal(false);
    }

    /// <summary>
    /// Disconnects all sockets attached to this server.
    /// </summary>
    public virtual void DisconnectAll() {
      // The stopping flag is set under the shared lock so a second concurrent call returns at once
      // instead of tearing down twice.
      lock (((ConnectionBase)this).SyncRoot) {
        if (isStopping)
          return;

        isStopping = true;

        // A failure while stopping the listener is ignored so the existing connections are still
        // closed.
        try {
          SetListening(false); 
        }
        catch (ErrorCodeException) { }
      }

      try {
        // Pending removals are drained until their count catches up with the table size before the
        // forced close begins.
        while (connectedIds.Count < DictionaryUtil.CountOf(connections))
          DoEvents();

        // Keys are iterated over a copy because closing a connection removes it from the live
        // table during the loop.
        Hashtable snapshot = (Hashtable) connections.Clone();
        IEnumerator keys = DictionaryUtil.KeysOf(snapshot);

        while (keys.MoveNext()) {
          object key = keys.Current;
          object entry = null;
          lock (((ConnectionBase)this).SyncRoot) {
            // The live table is checked again under the lock, since a connection may have left
            // after the copy was taken.
            entry = DictionaryUtil.GetEntry(connections, key);
          }

          if (entry != null && entry is ProxiedSocket)
            ((ProxiedSocket) entry).ConnectCore(false, false);
        }

        // After forcing closes, this waits until every connection has removed itself; it does not
        // return while any entry remains.
        while (DictionaryUtil.CountOf(connections) > 0)
          DoEvents();

        connectedIds.Clear();
      }
      finally {
        // The flag is always cleared, even on failure, so a later stop can run again.
        isStopping = false;
      }
    }

    public override void SetRequireClientCertificate(bool value) {
      requireClientCertificate = value;
    }

    public override bool GetRequireClientCertificate() {
      return requireClientCertificate;
    }

    /// <summary>
    /// Gets or sets a server property and returns its string value.
    /// </summary>
    /// <param name="setting"></param>
    /// <returns></returns>
    protected internal override string ApplyOption(ConfigRequest setting) {
      // Each branch either returns the current value when the request is a get, or applies the new
      // value and falls through to return an empty string.
      if (setting.NameEquals("MaxConnections")) {
        if (setting.IsGetRequest())
          return "" + GetMaxConnections();

        SetMaxConnections(setting.ParseInt());
      }
      else if (setting.NameEquals("MaxLineLength") || setting.NameEquals("DefaultMaxLineLength")) { 
        if (setting.IsGetRequest())
          return "" + GetDefaultMaxLineLength();

        SetDefaultMaxLineLength(setting.ParseInt());
      }
      else if (setting.NameEquals("PreferredDHGroupBits")) { 
        if (setting.IsGetRequest())
          return "" + dhGroupBits;

        dhGroupBits = setting.ParseInt();
      }
      else if (setting.NameEquals("SSLProvider")) { 
        if (setting.IsGetRequest())
          return GetSslProviderLabel() ?? "";

        SetSslProviderByName(setting.GetValueText());
      } 
      else if (setting.NameEquals("SSLCipherStrength")) {
        if (setting.IsGetRequest())
          return "" + GetCipherStrength();

        SetCipherStrength(setting.ParseInt());
      }
      else if (setting.NameEquals("SSLEnabledProtocols")) {
        if (setting.IsGetRequest())
          return "" + GetSslEnabledProtocols();

        SetSslEnabledProtocols(setting.ParseInt());
      }
      else if (setting.NameEquals("SSLEnabledCipherSuites") || setting.NameEquals("DefaultSSLEnabledCipherSuites")) {
        // With a connection ID the cipher-suite setting targets that single connection; without
        // one it targets the listener default that new connections copy.
        if (!PacketUtil.HasNoText(setting.GetArgument())) {

          SocketConnection connection = (SocketConnection) GetConnection(setting.GetArgument());

          if (setting.IsGetRequest())
            return connection.GetCipherSuites();

          connection.SetCipherSuites(setting.GetValueText());
        }
        else {
          if (setting.IsGetRequest())
            return GetSslAlgorithms();

          SetSslAlgorithms(setting.GetValueText());
        }
      }
      else if (setting.NameEquals("SSLSecurityFlags")) {
        if (setting.IsGetRequest())
          return "" + GetSecurityFlags();

        SetSecurityFlags(setting.ParseInt());
      }
      else if (setting.NameEquals("SSLClientMode")) { 
        if (setting.IsGetRequest())
          return "" + GetSslClientMode();

        SetSslClientMode(setting.ParseBool());
      }
      else if (setting.NameEquals("KeepAlive")) { 
        if (setting.IsGetRequest())
          return "" + IsTcpKeepAlive();

        SetTcpKeepAlive(setting.ParseBool());
      }
      else if (setting.NameEquals("Linger")) { 
        if (setting.IsGetRequest())
          return "" + GetLinger();

        SetLinger(setting.ParseBool());
      }
      else if (setting.NameEquals("DefaultConnectionTimeout")) { 
        // This getter returns defaultConnectionTimeout, the value set below.
        if (setting.IsGetRequest())
          return "" + GetDefaultConnectionTimeout();

        SetDefaultConnectionTimeout(setting.ParseInt());
      }
      else if (setting.NameEquals("AllowedClients")) { 
        if (setting.IsGetRequest())
          return GetAllowedClients();
              
        SetAllowedClients(setting.GetValueText());
      }
      else if (setting.NameEquals("BlockedClients")) { 
        if (setting.IsGetRequest())
          return GetBlockedClients();

        SetBlockedClients(setting.GetValueText());
      }
      else if (setting.NameEquals("DefaultIdleTimeout")) { 
        if (setting.IsGetRequest())
          return "" + GetDefaultIdleTimeout();

        SetDefaultIdleTimeout(setting.ParseInt());
      }
      else if (setting.NameEquals("IdleTimeout")) {
        // IdleTimeout applies only to a named connection; with no ID the request is ignored and an
        // empty string is returned.
        if (!PacketUtil.HasNoText(setting.GetArgument())) {

          ProxiedSocket connection = GetConnection(setting.GetArgument());

          if (setting.IsGetRequest())
            return "" + connection.GetIdleTimeout();

          connection.SetIdleTimeout(setting.ParseInt());
        }
      }
      else if ((setting.NameEquals("SSLNegotiatedVersion") || setting.NameEquals("SSLNegotiatedCipherEncAlg") || setting.NameEquals("SSLNegotiatedCipher") || setting.NameEquals("SSLNegotiatedCipherSuite") || setting.NameEquals("SSLNegotiatedKeySize") || setting.NameEquals("SSLNegotiatedKeyExchange") || setting.NameEquals("SSLNegotiatedKeyExchangeSize")) && setting.IsGetRequest()) {

        // Negotiated SSL values exist per connection only, so they are read-only and need a
        // connection ID; otherwise an empty string is returned.
        if (!PacketUtil.HasNoText(setting.GetArgument())) {

          ProxiedSocket connection = GetConnection(setting.GetArgument());
          return connection.ApplyOption(new ConfigRequest(setting.GetName()));
        }
      }
      else {
        // return the properties, which belong to the listener
        return base.ApplyOption(setting);
      }
   
      return "";
    }

    /// <summary>
    /// Gets the key block that is passed to new connections.
    /// </summary>
    /// <returns></returns>
    public byte[] GetDefaultEol() {
      return defaultEol;
    }

    /// <summary>
    /// Returns whether new connections work in single line mode.
    /// </summary>
    /// <returns></returns>
    public bool GetDefaultSingleLineMode() {
      return defaultSingleLineMode;
    }

    /// <summary>
    /// Sets whether new connections work in single line mode.
    /// </summary>
    /// <param name="value"></param>
    public void SetDefaultSingleLineMode(bool value) {
      defaultSingleLineMode = value;
    }

    /// <summary>
    /// Returns a string of the allowed clients property.
    /// </summary>
    /// <returns></returns>
    public string GetAllowedClients() {
      return allowedClients;
    }

    /// <summary>
    /// Sets the string of allowed clients.
    /// </summary>
    /// <param name="value"></param>
    public void SetAllowedClients(string value) {
      allowedClients = value;
    }

    /// <summary>
    /// Returns a string of the blocked clients property.
    /// </summary>
    /// <returns></returns>
    public string GetBlockedClients() {
      lock (((ConnectionBase)this).SyncRoot) {
        return blockedClients;
      }
    }

    /// <summary>
    /// Sets the string of blocked clients.
    /// </summary>
    /// <param name="value"></param>
    public void SetBlockedClients(string value) {
      lock (((ConnectionBase)this).SyncRoot) {
        blockedClients = value;
      }
    }

    /// <summary>
    /// Returns the log level.
    /// </summary>
    /// <returns></returns>
    public int GetLogLevel() {
      return logLevel;
    }

    /// <summary>
    /// Sets the log level.
    /// </summary>
    /// <param name="level"></param>
    public virtual void SetLogLevel(int level) {
      logLevel = level;
      LogWriter.SetEnabled((level > 0));
    }

    /// <summary>
    /// Returns the amount of time before socket (tcp) timeout.
    /// </summary>
    /// <returns></returns>
    public int GetDefaultConnectionTimeout() {
      return defaultConnectionTimeout;
    }

    /// <summary>
    /// Sets the amount of time before socket (tcp) timeout.
    /// </summary>
    /// <param name="timeout"></param>
    public void SetDefaultConnectionTimeout(int timeout) {
      defaultConnectionTimeout = timeout;
    }

    /// <summary>
    /// Returns the amount of idle activity before a connection is closed.
    /// </summary>
    /// <returns></returns>
    public virtual int GetDefaultIdleTimeout() {
      return defaultIdleTimeout;
    }

    /// <summary>
    /// Sets the amount of idle activity before a connection is closed.
    /// </summary>
    /// <param name="seconds"></param>
    public virtual void SetDefaultIdleTimeout(int seconds) {
      defaultIdleTimeout = seconds;
    }

    /// <summary>
    /// Returns the maximum allowed line length.
    /// </summary>
    /// <returns></returns>
    public int GetDefaultMaxLineLength() {
      return defaultMaxLineLength;
    }

    /// <summary>
    /// Sets the maximum allowed line length.
    /// </summary>
    /// <param name="value"></param>
    public void SetDefaultMaxLineLength(int value) {
      defaultMaxLineLength = value;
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
      // IsSslEnabled is true; stopping never throws here.
      if (start && IsSslEnabled()) {
        // make sure the engine has a valid certificate before we start...
        if (GetServerCertificate() == null) {
          string message = "A valid certificate is required before the server can be activated.";
          throw new ErrorCodeException(282, message);
        }

        // TLS 1.3 is required only when both bits of 12288 are set, and only with provider 1.
        if (sslProvider == 1 && (GetSslEnabledProtocols() & 12288) == 12288) {
          if (!IsTls13Supported()) {
            throw new ErrorCodeException(202, "TLS1.3 is not supported on the current version of Windows.");
          }
        }

        ProxiedSocket.ValidateCipherSuites(((ConnectionBase)this).UsesInternalSecurityApi(), GetSslAlgorithms());
      }

      base.SetListening(start);
    }


    /// <summary>
    /// Attempts to create a new connection for the specified socket. 
    /// </summary>
    /// <param name="socket"> The connecting socket </param>
    /// <returns> true if the connection proceeds normally, false if it should be immediately closed. </returns>
    protected internal override bool TryAcceptConnection(Socket socket) {
      // The initial capacity check is overwritten on the next line, so this method admits clients
      // by the block and allow lists only; the limit applies through HasCapacity, which the
      // listener base consults.
      bool[] allowed = new bool[] { connections.Count < maxConnections };
      // A host on both lists is refused, because the block check runs first and short-circuits the
      // allow check.
      allowed[0] = !IsAddressBlocked(DictionaryUtil.GetRemoteHost(socket))
      && IsAddressAllowed(DictionaryUtil.GetRemoteHost(socket));

      // The observer receives the same array and may flip allowed[0], so its decision overrides
      // both lists.
      NotifyAccept(DictionaryUtil.GetRemoteHost(socket), DictionaryUtil.GetRemotePort(socket), allowed);

      if (allowed[0]) {
        // The session ID joins the socket hash code with the clock value, so the same socket
        // reused later still gets a distinct key in the connections table.
        string sessionID = string.Concat(socket.GetHashCode(), SystemClock.CurrentTimeMillis());
        ProxiedSocket connection = CreateConnection(socket, sessionID);

        // Every listener setting is copied onto the new connection before it is stored or run, so
        // a pool thread never sees a half-configured connection.
        connection.SetKeepReading(false);
        connection.OnBytesSent(GetLogLevel());
        connection.SetConnectionTimeout(GetDefaultConnectionTimeout());
        connection.SetEol(GetDefaultEol());
        connection.SetSingleLineMode(GetDefaultSingleLineMode());
        connection.SetMaxLineLength(GetDefaultMaxLineLength());
        connection.SetLinger(GetLinger());
        connection.SetTcpNoDelay(GetTcpNoDelay());
        connection.SetKeepAliveTime(GetKeepAliveTime());
        connection.SetTcpKeepAlive(IsTcpKeepAlive());
        connection.SetOutBufferSize(GetOutBufferSize());
        connection.SetInBufferSize(GetInBufferSize());
        connection.SetCloseStreamAfterTransfer(GetCloseStreamAfterTransfer());
        connection.SetMaxTransferRate(GetMaxTransferRate());
        ((ConnectionBase)connection).SetEventThread(((ConnectionBase)this).GetEventThread());
        connection.SetCharset(((ConnectionBase)this).GetCharsetName());
        connection.SetCultureName(GetCultureName());
        connection.SetUICultureName(((ServerContext)this).GetUICultureName());
        connection.SetKeepAliveInterval(GetKeepAliveInterval());
        connection.SetBlocking(IsBlocking());
        connection.SetOfferedAlpnProtocols(AlpnProtocols);
        connection.SetSslProviderName(GetSslProviderName());
        connection.SetCipherStrength(GetCipherStrength());
        connection.SetSslAlgorithms(GetSslAlgorithms());
        connection.SetSslEnabledProtocols(GetSslEnabledProtocols());
        connection.SetTls12SupportedGroups(GetTls12SupportedGroups());
        connection.SetTls13SupportedGroups(((ProxiedSocket)this).GetTls13SupportedGroups());
        connection.SetTls13KeyShareGroups(GetTls13KeyShareGroups());
        connection.SetTls13SigAlgorithms(base.GetTls13SigAlgorithms());
        connection.SetSecurityFlags(GetSecurityFlags());
        connection.SetReuseSslSession(GetReuseSslSession());
        connection.SetSslStartMode(GetSslStartMode());
        connection.SetSslProviderName(GetSslProviderName());
        // Accepted connections always act as the server side, whatever SSLClientMode the listener
        // holds.
        connection.SetSslClientMode(false);
        connection.SetServerCertificate(GetServerCertificate());
        connection.SetServerCaCerts(((ProxiedSocket)this).GetServerCaCerts());
        connection.SetRequireClientCertificate(GetRequireClientCertificate());
        connection.CopyIncludeCertChainFrom(this);
        connection.SetEnableRenegotiation(GetEnableRenegotiation());
        // The listener's preferred DH group size is passed through this field as shown.
        connection.preferredDhGroupBits = dhGroupBits;
        connection.SetIdleTimeout(GetDefaultIdleTimeout());
        connection.SetAllowPlatformAes(GetAllowPlatformAes());
        connection.SetLogSslPackets(GetLogSslPackets());
        connection.SetAllowWeakDhKeys(base.GetAllowWeakDhKeys());
        connection.SetSslKeyLogFile(GetSslKeyLogFile());
        connection.SetSslCertFilter(GetSslCertFilter());
        connection.SetSslProvider(GetSslProvider());

        // The connection is registered before its worker is queued, so lookups by session ID made
        // during its run already succeed.
        DictionaryUtil.SetEntry(connections, sessionID, connection);

        // Each connection runs on its own pool thread; TryAcceptConnection returns without waiting
        // for it.
        ThreadPool.QueueUserWorkItem(new WaitCallback(RunConnection), connection);
      }

      return allowed[0];
    }

    /// <summary>
    /// Runs a connection on a pool thread.
    /// </summary>
    /// <param name="state"></param>
    protected internal virtual void RunConnection(object state) {
      // Culture setup is best effort: an unknown culture name is swallowed so the connection still
      // runs with the thread's default culture.
      try {
        if (!PacketUtil.HasNoText(((ServerContext)this).GetUICultureName()))
          System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo(((ServerContext)this).GetUICultureName());

        if (!PacketUtil.HasNoText(GetCultureName()))
          System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(GetCultureName());

      }
      catch {
      }

      SocketConnection connection = (SocketConnection) state;
      object connectionLock = connection.GetSharedLock();

      // Monitor.Enter with lockTaken guarantees the lock is released in finally only if it was
      // actually acquired, even if Enter is interrupted.
      bool lockTaken = false;
      try {
        Monitor.Enter(connectionLock, ref lockTaken);
        // The connection runs while holding its own lock object, so other calls that lock the same
        // object wait until it finishes.
        connection.ConnectCore(true, false);
      }
      finally {
        if (lockTaken) {
          Monitor.Exit(connectionLock);
        }
      }
    }

    /// <summary>
    /// Creates a connection for the specified socket.
    /// </summary>
    /// <param name="socket"></param>
    /// <param name="sessionID"></param>
    /// <returns></returns>
    protected internal virtual ProxiedSocket CreateConnection(Socket socket, string sessionID) {
      SocketConnection connection = new SocketConnection(this, socket, ((ConnectionBase)this).SyncRoot, sessionID);
      connection.SetSecurityContext(securityContext);

      return connection;
    }


    /// <summary>
    /// Sets the maximum number of clients that can connect to this server.
    /// </summary>
    /// <param name="value"></param>
    public void SetMaxConnections(int value) {
      lock (((ConnectionBase)this).SyncRoot) {
        maxConnections = value;
      }
    }

    /// <summary>
    /// Returns the maximum number of clients that can connect to this server.
    /// </summary>
    /// <returns></returns>
    public int GetMaxConnections() {
      bool lockTaken = false;
      int result;
      object syncRoot = ((ConnectionBase)this).SyncRoot;
      try {
        Monitor.Enter(syncRoot, ref lockTaken);
        result = maxConnections;
      }
      finally {
        if (lockTaken) {
          Monitor.Exit(syncRoot);
        }
      }
      return result;
    }

    /// <summary>
    /// Returns the connection for a given connection id.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <returns></returns>
    protected internal ProxiedSocket GetConnection(object connectionId) {
      object entry = null;
      
      bool lockTaken = false;
      object syncRoot = ((ConnectionBase)this).SyncRoot;
      try {
        Monitor.Enter(syncRoot, ref lockTaken);
        entry = DictionaryUtil.GetEntry(connections, connectionId);
      }
      finally {
        if (lockTaken) {
          Monitor.Exit(syncRoot);
        }
      }
      // An unknown or already removed ID throws with code 126 instead of returning null.
      if (entry == null)
        throw new ErrorCodeException(126, "Invalid connectionID.");

      return (ProxiedSocket) entry;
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
      string[] patterns;
      int i;
      string pattern;
      string[] addresses;
      int  j;  

      // A null, blank or "*" allow list admits every host.
      if (allowedClients == null || allowedClients.Equals("*") || allowedClients.Trim().Equals(""))
        return true;

      patterns = PacketUtil.SplitOn(allowedClients, ",");

      for (i = 0; i < patterns.Length; i++) {
        pattern = patterns[i].Trim();

        if (HostMatcher.Matches(host, pattern))
          return true;

        // Host-name entries are also resolved and compared to the address, so a name matches the
        // client's literal IP.
        if (IsHostName(pattern)) {
          addresses = DictionaryUtil.GetHostAddresses(pattern);

          for (j = 0; j < addresses.Length; j++) {
            if (addresses[j].ToString().Equals(host))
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
      string blocked = GetBlockedClients();

      // An empty block list blocks nothing.
      if (PacketUtil.HasNoText(blocked))
        return false;

      string[] patterns = PacketUtil.SplitOn(blocked, ",");
      int i;
      string pattern;
      string[] addresses;
      int j;

      for (i = 0; i < patterns.Length; i++) {
        pattern = patterns[i].Trim();
        if (HostMatcher.Matches(host, pattern))
          return true;

        if (IsHostName(pattern)) {
          addresses = DictionaryUtil.GetHostAddresses(pattern);
          for (j = 0; j < addresses.Length; j++) {
            if (addresses[j].ToString().Equals(host))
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
    /// <param name="accept"></param>
    protected internal virtual void NotifyAccept(string host, int port, bool[] accept) {
      if (socketObserver != null)
        socketObserver.OnConnectionRequest(host, port, accept);
    }


    /// <summary>
    /// This method is called from a connection object when a connection is closed.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="code"></param>
    /// <param name="description"></param>
    public void OnConnectionConnected(object connectionId, int code, string description) {
      // A zero code marks the connection for later removal and keeps it in the table; a nonzero
      // code removes it right after the observer is told.
      if (connections.ContainsKey(connectionId)) {
        if (code == 0)
          lock (((ConnectionBase)this).SyncRoot)
            connectedIds.Add(connectionId);

        NotifyClientConnected((string) connectionId, code, description);

        lock (((ConnectionBase)this).SyncRoot)
          if (code != 0 && connections.ContainsKey(connectionId))
            connections.Remove(connectionId);
      }
    }

    /// <summary>
    /// This method is called when a connection's disconnect needs to be reported.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="code"></param>
    /// <param name="description"></param>
    protected internal virtual void NotifyClientConnected(string connectionId, int code, string description) {
      if (socketObserver != null)
        socketObserver.OnConnected(connectionId, code, description);
    }

    /// <summary>
    /// Reports data sent or received by a connection.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="data"></param>
    /// <param name="lineComplete"></param>
    public void OnConnectionDataIn(object connectionId, byte[] data, bool lineComplete) {
      NotifyData((string) connectionId, data, lineComplete);
    }

    /// <summary>
    /// This method is called when a connection's data needs to be reported.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="data"></param>
    /// <param name="lineComplete"></param>
    protected internal virtual void NotifyData(string connectionId, byte[] data, bool lineComplete) {
      if (socketObserver != null)
        socketObserver.OnDataIn(connectionId, data, lineComplete);
    }

    /// <summary>
    /// This method is called from a connection object when a connection is removed from this server.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="code"></param>
    /// <param name="description"></param>
    public void OnConnectionDisconnected(object connectionId, int code, string description) {
      // Removes the entry under the lock and also clears it from connectedIds,
      // which the stop loops count on.
      if (connections.ContainsKey(connectionId)) {
        NotifyClientDisconnected((string) connectionId, code, description);
        bool lockTaken = false;
        object syncRoot = ((ConnectionBase)this).SyncRoot;
        try {
          Monitor.Enter(syncRoot, ref lockTaken);
          if (connectedIds.Contains(connectionId))
            connectedIds.RemoveItem(connectionId);
          connections.Remove(connectionId);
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
    /// <param name="connectionId"></param>
    /// <param name="code"></param>
    /// <param name="description"></param>
    protected internal virtual void NotifyClientDisconnected(string connectionId, int code, string description) {
      if (socketObserver != null)
        socketObserver.OnDisconnected(connectionId, code, description);
    }

    /// <summary>
    /// Reports that a connection is to be removed.
    /// </summary>
    /// <param name="connectionId"></param>
    public void OnConnectionReadyToSend(object connectionId) {
      NotifyClientReadyToSend((string) connectionId);
    }

    /// <summary>
    /// This method is called when a connection is to be removed.
    /// </summary>
    /// <param name="connectionId"></param>
    public virtual void NotifyClientReadyToSend(string connectionId) {
      if (socketObserver != null)
        socketObserver.OnReadyToSend(connectionId);
    }

    /// <summary>
    /// This method is called from a connection to log a message.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="code"></param>
    /// <param name="description"></param>
    public void OnConnectionError(object connectionId, int code, string description) {
      NotifyClientError((string) connectionId, code, description);
    }

    /// <summary>
    /// This method is called when a message needs to be logged for a connection.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="code"></param>
    /// <param name="description"></param>
    protected internal virtual void NotifyClientError(string connectionId, int code, string description) {
      if (socketObserver != null) {
        // The connection ID is prefixed to the message so log lines from different connections can
        // be told apart.
        socketObserver.OnError(connectionId, code, connectionId + ": " + description);
      }
    }

    /// <summary>
    /// This method is called to log a message of the server itself.
    /// </summary>
    /// <param name="code"></param>
    /// <param name="description"></param>
    public override void OnError(int code, string description) {
      // Server-level messages use "0" as their connection ID.
      NotifyClientError("0", code, description);
    }


    /// <summary>
    /// Passes a message of a connection to the event sink.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="message"></param>
    public virtual void NotifyConnectionLog(object connectionId, string message) {
      if (eventSink != null)
        eventSink.OnLog((string) connectionId, message);
    }

    /// <summary>
    /// Passes a transfer of a connection to the event sink.
    /// </summary>
    public virtual void NotifyCertificate(object connectionId, byte[] certificate, string subject, string issuer, string status, bool[] accept) {
      if (eventSink != null)
        eventSink.OnCertificate((string) connectionId, certificate, subject, issuer, status, accept);
    }

    /// <summary>
    /// Passes a request of a connection to the event sink.
    /// </summary>
    public virtual void NotifyRequest(object connectionId, string first, string second, int[] numbers, string[] values1, string[] values2, string[] values3) {
      if (eventSink != null)
        eventSink.Q((string) connectionId, first, second, numbers, values1, values2, values3);
    }

    internal override void WaitForTimeout(int milliseconds) {
      base.WaitForTimeout(milliseconds);

      // Iterating a copy lets connections leave the table while timeouts are processed.
      Hashtable snapshot = (Hashtable) connections.Clone();
      IEnumerator keys = DictionaryUtil.KeysOf(snapshot);

      while (keys.MoveNext()) {
        ProxiedSocket connection = (ProxiedSocket) DictionaryUtil.GetEntry(snapshot, keys.Current);

        // Only connections with a positive idle timeout are checked.
        bool skip = connection == null || !(connection.GetIdleTimeout() > 0);

        if (skip)
          continue;

        connection.WaitForTimeout(milliseconds);
      }
    }
  }

  internal sealed partial class KerberosLogger : LoggerBase {
    public KerberosLogger(object owner, object context, HttpRequester requester) : base(owner, context) {
      logger = null;
      logger = requester;
    }

    public override void LogEvent(int level, string message, string details) {
      if (logger != null)
        logger.RaiseLog(level, "[Kerberos] " + message, "Kerberos");
    }

    public override void LogDetail(int direction, string description) {
      // Detail messages always log at level 3; the direction is logged as Direction.
      if (logger != null)
        logger.RaiseLog(3, "[Kerberos] Direction: " + direction + ", Description: " + description, "Kerberos");
    }

    public void Detach() {
      logger = null;
    }
  }

  internal sealed partial class WebServer : ConnectionServer {

    // sets whether or not requests are collected.
    public void SetRunning(bool value) {
      running = value;
    }

    // returns whether or not requests are collected.
    public bool IsRunning() {
      return running;
    }

    // starts the server
    public void StartServer(string host, int port) {
      // Stopping first lets StartServer be called again on a running server.
      StopServer();

      ResetConnectPhase();

      if (!PacketUtil.HasNoText(host)) {
        SetLocalHost(host);
      }

      SetDefaultSingleLineMode(true);

      SetListening(true);

      SetReadEnabled(true);
    }

    /// <summary>
    /// Stops the server and waits until it is disconnected.
    /// </summary>
    public void StopServer() {
      running = false;

      SetReadEnabled(false);

      ConnectCore(false, false);

      // This loops until the base reports disconnected, waiting 20 per pass, so it blocks for as
      // long as disconnection takes.
      while (!IsDisconnected())
      {
          flow.DoEvents();
          WaitForTimeout(20);
      }

      SetListening(false);
    }

    protected internal override void NotifyData(string connectionId, byte[] data, bool lineComplete)
    {
        // Data is recorded only while running and only when non-empty.
        bool collect = running && data.Length > 0;

        if (collect)
        {
          requestLine.AppendBytes(data);
          if (lineComplete){

            if (requestLine.StartsWith("GET ")) {
                  // The request needs more than five characters and a space after index 5, so "GET
                  // /a HTTP" yields "/a"; a GET without that is dropped.
                  if (requestLine.GetLength() > 5 && requestLine.IndexOf(" ", 5) >= 0) {
                      requestLine.KeepRange(4, requestLine.LastIndexOf(" "));
              
                      flow.HandleRedirectRequest(connectionId, requestLine.GetText());
                  }
                  else {
                      return;
                  }
            }
            // Non-GET data and parsed requests both clear the buffer before the next chunk.
            requestLine.Clear();
          }
        }          
    }

    
    /// <summary>
    /// The web variant ignores the client limit.
    /// </summary>
    protected internal override bool HasCapacity()
    {
        return true;
    }

    protected internal override void NotifyAccept(string host, int port, bool[] allowed) {
      // Every client is admitted; the allow and block lists and the observer are bypassed.
      allowed[0] = true;
    }
  }
}
