/*
 * Adapts QUIC connection callbacks and flow control for the server side. ConnectionForwarder
 * relays connection, stream, log and authentication events to its owner when that owner is a
 * ConnectionHandler, and drops them otherwise. FlowControlledStream tracks per-stream receive and
 * send windows and passes received and sent byte counts on to the shared FlowControlledConnection,
 * so a stream may send no more than the smaller of the two limits. When a stream's receive window
 * grows, the connection window is asked to grow to 1.5 times that size. InitialPacketRouter keys
 * connections by "host:port" under a lock, routes packets to an existing connection, and creates a
 * new one only for packets of at least 1200 bytes that pass the address-token check.
 */
using System;
namespace App.Cryptography {
  internal sealed class ConnectionForwarder : QuicConnection {
    private ConnectionHandler handler;

    /// <summary>
    /// handler stays null unless owner is a ConnectionHandler, and in that case every override
    /// below does nothing.
    /// </summary>
    public ConnectionForwarder(object owner, object syncRoot) : base(owner, syncRoot, null) {
      handler = null;
      if (owner is ConnectionHandler) {
        handler = (ConnectionHandler)owner;
      }
    }

    public override void OnConnected(int code, string reason) {
      if (handler != null) {
        handler.OnConnected(code, reason);
      }
    }

    public override void OnTraceEvent(string name, int level, string message) {
      if (handler != null) {
        handler.RaiseTrace(name, level, message);
      }
    }

    public override void OnDisconnected(int code, string reason) {
      if (handler != null) {
        handler.OnDisconnected(code, reason);
      }
    }

    public override void ReportError(int code, string message) {
      if (handler != null) {
        handler.OnError(code, message);
      }
    }

    public override void OnLog(int level, string category, string message) {
      if (handler != null) {
        handler.OnLog(level, category, message);
      }
    }

    public override void OnStreamAborted(long streamId) {
      if (handler != null) {
        handler.OnStreamReset(streamId);
      }
    }

    public override void OnStreamOpened(long streamId) {
      if (handler != null) {
        handler.OnStreamOpened(streamId);
      }
    }

    public override void OnStreamData(long streamId, byte[] buffer, int offset, int count) {
      if (handler != null) {
        handler.RaiseStreamData(streamId, buffer, offset, count);
      }
    }

    public override void OnStreamClosed(long streamId) {
      if (handler != null) {
        handler.OnStreamClosed(streamId);
      }
    }

    public override void OnAlertMessage(string message) {
      if (handler != null) {
        handler.RaiseAlert(message);
      }
    }

    /// <summary>
    /// The bool array is passed through by reference, so anything the handler writes into it is
    /// visible to the caller.
    /// </summary>
    public override void OnSSLServerAuthentication(byte[] data, string info, string detail, string extra, bool[] result) {
      if (handler != null) {
        handler.OnSSLServerAuthentication(data, info, detail, extra, result);
      }
    }
  }

  internal sealed class FlowControlledConnection : FlowControlBase {
    public FlowControlledConnection(QuicConnection connection, long initialWindow, long maxWindow) : base(connection) {
      // The receive limit and the window both start at initialWindow, and maxWindow caps later
      // growth through ExpandWindow.
      base.ReceiveLimit = initialWindow;
      ReceiveWindow = initialWindow;
      MaxReceiveWindow = maxWindow;
    }
    public override void UpdateReceiveWindow(long bytes) {
      base.UpdateReceiveWindow(bytes);
      if (IsReceiveUpdateDue()) {
        Log("On should update receive window");
        // false with -1 marks a connection-level update, whereas streams pass true and their own
        // id.
        Connection.SendFlowControlUpdate(false, -1L);
      }
    }
    public override long NextReceiveLimit() {
      return base.NextReceiveLimit();
    }
    /// <summary>
    /// The window only grows. For example, with a window of 100 and a max of 1000, a size of 1500
    /// gives 1000. Any size at or below the current window is ignored and starts no tuning period.
    /// </summary>
    public void ExpandWindow(long size) {
      if (size > ReceiveWindow) {
        ReceiveWindow = System.Math.Min(size, MaxReceiveWindow);
        StartTuningPeriod(SystemClock.CurrentTimeMillis());
      }
    }
    public override string ToString() {
      return string.Concat("Connection ", base.ToString());
    }
  }

  internal sealed class FlowControlledStream : FlowControlBase {
    private FlowControlledConnection connectionWindow;
    private long streamId;
    private bool finished;

    public FlowControlledStream(QuicConnection connection, long id, long initialWindow, long maxWindow, long limit) : base(connection) {
      this.connectionWindow = null;
      this.streamId = 0L;
      finished = false;
      // The stream uses its connection's flow controller, so its byte counts also count against
      // the whole connection.
      this.connectionWindow = connection.GetFlowController();
      this.streamId = id;
      finished = false;
      ReceiveLimit = initialWindow;
      ReceiveWindow = initialWindow;
      MaxReceiveWindow = maxWindow;
      SendLimit = limit;
    }
    public override void UpdateReceiveWindow(long bytes) {
      base.UpdateReceiveWindow(bytes);
      if (NeedsWindowUpdate()) {
        Log("On should update receive window");
        Connection.SendFlowControlUpdate(true, this.streamId);
      }
      // The connection counter is updated on every call, after the stream's own check, even once
      // the stream is finished.
      this.connectionWindow.UpdateReceiveWindow(bytes);
    }
    public override void AddBytesSent(long bytes) {
      base.AddBytesSent(bytes);
      this.connectionWindow.AddBytesSent(bytes);
    }
    /// <summary>
    /// For example, a stream limit of 5000 and a connection limit of 3000 let at most 3000 be sent.
    /// </summary>
    public override long GetMinSendLimit() {
      return System.Math.Min(base.GetMinSendLimit(), this.connectionWindow.GetMinSendLimit());
    }
    public bool NeedsWindowUpdate() {
      return !finished && base.IsReceiveUpdateDue();
    }
    public override long NextReceiveLimit() {
      long previousWindow, allowance, result;
      // A finished stream grants no further receive allowance.
      if (finished) {
        result = 0L;
      } else {
        previousWindow = ReceiveWindow;
        allowance = base.NextReceiveLimit();
        // base.NextReceiveLimit may enlarge ReceiveWindow. When it does, the connection is asked
        // for 1.5 times the new size, so a stream window of 64000 requests 96000, which
        // ExpandWindow still clamps to its max.
        if (ReceiveWindow > previousWindow) {
          this.connectionWindow.ExpandWindow((long)(1.5 * ReceiveWindow));
        }
        result = allowance;
      }
      return result;
    }
    public override string ToString() {
      object[] parts = new object[4];
      parts[0] = "StreamID(";
      parts[1] = this.streamId;
      parts[2] = "), ";
      parts[3] = base.ToString();
      return string.Concat(parts);
    }
  }

  internal sealed class InitialPacketRouter : BaseConnection {
    public override void ProcessInitialPacket(byte[] packet, string host, int port) {
      // For example, host h and port 443 give the key "h:443".
      string key = string.Concat(host, ":", port);
      // Lookup, creation and insertion share one lock, so concurrent packets from one endpoint
      // cannot create two connections.
      lock (((ConnectionBase)this).SyncRoot) {
        if (Connections.ContainsKey(key)) {
          GetConnection(key).ReceivePacket(packet, host, port);
          return;
        }
        // Packets from unknown endpoints shorter than 1200 bytes are reported with code 1009 and
        // dropped.
        if (packet.Length < 1200) {
          ReportError(1009, string.Concat("Ignore the QUIC initial packets that length < ", 1200));
          return;
        }
        ServerConnection connection = CreateConnection(key);
        bool[] accepted = new bool[] { true };
        // The connection already exists at this point, but if it is rejected it is discarded
        // without ever being stored.
        CheckAddressToken(host, port, accepted);
        if (!accepted[0]) {
          return;
        }
        // The connection is stored before it handles the packet, so later packets with the same
        // key reach it through the branch above.
        DictionaryUtil.SetEntry(Connections, key, connection);
        connection.ReceivePacket(packet, host, port);
      }
    }

    protected internal override string ApplyOption(ConfigRequest request) {
      return base.ApplyOption(request);
    }

    protected internal ServerConnection GetConnection(string key) {
      object found = DictionaryUtil.GetEntry(Connections, key);
      // A missing key raises error 1008 instead of returning null.
      if (found == null) {
        throw new ErrorCodeException(1008, "Invalid connectionID.");
      }
      return (ServerConnection)found;
    }

    private ServerConnection CreateConnection(string key) {
      // Each connection gets its own lock object, this router as its router, and the endpoint key
      // as its id.
      return new ServerConnection(null, new object(), this, key);
    }

    /// <summary>
    /// The router keeps a single remote endpoint, which is overwritten before each send.
    /// </summary>
    public void SendPacketTo(byte[] packet, string host, int port) {
      this.SetRemoteHost(host);
      SetRemotePort(port);
      this.Send(packet);
    }

    public void CheckAddressToken(string host, int port, bool[] accepted) {
    }
  }

  internal sealed class ServerConnection : QuicConnection {
    private string id;

    public ServerConnection(object owner, object syncRoot, InitialPacketRouter router, string connectionId) : base(owner, syncRoot, router) {
      id = "";
      id = connectionId;
    }
  }
}
