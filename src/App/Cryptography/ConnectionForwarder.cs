using System;
namespace App.Cryptography {
  internal sealed class ConnectionForwarder : QuicConnection {
    private ConnectionHandler handler;

    public ConnectionForwarder(object owner, object syncRoot) : base(owner, syncRoot, null) {
      handler = null;
      bool notHandler = !(owner is ConnectionHandler);
      if (!notHandler) {
        handler = (ConnectionHandler)owner;
      }
    }

    public override void OnConnected(int code, string reason) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseConnected(code, reason);
      }
    }

    public override void OnTraceEvent(string name, int level, string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseTrace(name, level, message);
      }
    }

    public override void OnDisconnected(int code, string reason) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseDisconnected(code, reason);
      }
    }

    public override void ReportError(int code, string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseError(code, message);
      }
    }

    public override void OnLog(int level, string category, string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseLog(level, category, message);
      }
    }

    public override void OnStreamAborted(long streamId) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseStreamReset(streamId);
      }
    }

    public override void OnStreamOpened(long streamId) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseStreamOpened(streamId);
      }
    }

    public override void OnStreamData(long streamId, byte[] buffer, int offset, int count) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseStreamData(streamId, buffer, offset, count);
      }
    }

    public override void OnStreamClosed(long streamId) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseStreamClosed(streamId);
      }
    }

    public override void OnAlertMessage(string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseAlert(message);
      }
    }

    public override void OnSSLServerAuthentication(byte[] data, string info, string detail, string extra, bool[] result) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.RaiseSSLServerAuthentication(data, info, detail, extra, result);
      }
    }
  }

  internal sealed class FlowControlledConnection : FlowControlBase {
    public FlowControlledConnection(QuicConnection connection, long initialWindow, long maxWindow) : base(connection) {
      base.ReceiveLimit = initialWindow;
      ReceiveWindow = initialWindow;
      MaxReceiveWindow = maxWindow;
    }
    public override void UpdateReceiveWindow(long bytes) {
      base.UpdateReceiveWindow(bytes);
      bool skip = !IsReceiveUpdateDue();
      if (!skip) {
        Log("On should update receive window");
        Connection.SendFlowControlUpdate(false, -1L);
      }
    }
    public override long NextReceiveLimit() {
      long allowance = base.NextReceiveLimit();
      return allowance;
    }
    public void ExpandWindow(long size) {
      bool noGrowth = size <= ReceiveWindow;
      if (!noGrowth) {
        ReceiveWindow = System.Math.Min(size, MaxReceiveWindow);
        StartTuningPeriod(SystemClock.CurrentTimeMillis());
      }
    }
    public override string ToString() {
      string text = string.Concat("Connection ", base.ToString());
      return text;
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
      bool skip = !NeedsWindowUpdate();
      if (!skip) {
        Log("On should update receive window");
        Connection.SendFlowControlUpdate(true, this.streamId);
      }
      this.connectionWindow.UpdateReceiveWindow(bytes);
    }
    public override void AddBytesSent(long bytes) {
      base.AddBytesSent(bytes);
      this.connectionWindow.AddBytesSent(bytes);
    }
    public override long GetMinSendLimit() {
      long limit = System.Math.Min(base.GetMinSendLimit(), this.connectionWindow.GetMinSendLimit());
      return limit;
    }
    public bool NeedsWindowUpdate() {
      bool open = !finished && base.IsReceiveUpdateDue();
      return open;
    }
    public override long NextReceiveLimit() {
      long previousWindow, allowance, result;
      bool active = !finished;
      if (!active) {
        result = 0L;
      } else {
        previousWindow = ReceiveWindow;
        allowance = base.NextReceiveLimit();
        bool notGrown = ReceiveWindow <= previousWindow;
        if (!notGrown) {
          this.connectionWindow.ExpandWindow((long)(1.5 * ReceiveWindow));
        }
        result = allowance;
      }
      return result;
    }
    public override string ToString() {
      string text;
      object[] parts = new object[4];
      parts[0] = "StreamID(";
      parts[1] = this.streamId;
      parts[2] = "), ";
      parts[3] = base.ToString();
      text = string.Concat(parts);
      return text;
    }
  }

  internal sealed class InitialPacketRouter : BaseConnection {
    public override void ProcessInitialPacket(byte[] packet, string host, int port) {
      string key = string.Concat(host, ":", port);
      lock (((ConnectionBase)this).SharedLock) {
        if (Connections.ContainsKey(key)) {
          GetConnection(key).ReceivePacket(packet, host, port);
          return;
        }
        if (packet.Length < 1200) {
          ReportError(1009, string.Concat("Ignore the QUIC initial packets that length < ", 1200));
          return;
        }
        ServerConnection connection = CreateConnection(key);
        bool[] accepted = new bool[] { true };
        CheckAddressToken(host, port, accepted);
        if (!accepted[0]) {
          return;
        }
        DictionaryUtil.SetEntry(Connections, key, connection);
        connection.ReceivePacket(packet, host, port);
      }
    }

    protected internal override string ApplyOption(ConfigRequest request) {
      string id = base.ApplyOption(request);
      return id;
    }

    protected internal ServerConnection GetConnection(string key) {
      object found = DictionaryUtil.GetEntry(Connections, key);
      ServerConnection connection;
      bool exists = !(found == null);
      if (!exists) {
        throw new ErrorCodeException(1008, "Invalid connectionID.");
      }
      connection = (ServerConnection)found;
      return connection;
    }

    private ServerConnection CreateConnection(string key) {
      ServerConnection connection = new ServerConnection(null, new object(), this, key);
      return connection;
    }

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
