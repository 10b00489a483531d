using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Data.Services;
using System.Data.Common;
using System.Windows.Forms.Design;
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

    public override void OnConnectionClosed(int code, string reason) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.d(code, reason);
      }
    }

    public override void OnTraceEvent(string name, int level, string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.B(name, level, message);
      }
    }

    public override void OnDisconnected(int code, string reason) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.C(code, reason);
      }
    }

    public override void ReportError(int code, string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.j(code, message);
      }
    }

    public override void OnLog(int level, string category, string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.k(level, category, message);
      }
    }

    public override void OnStreamAborted(long streamId) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.Ap(streamId);
      }
    }

    public override void OnStreamReset(long streamId) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.Am(streamId);
      }
    }

    public override void OnStreamData(long streamId, byte[] buffer, int offset, int count) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.v(streamId, buffer, offset, count);
      }
    }

    public override void OnStreamClosed(long streamId) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.AA(streamId);
      }
    }

    public override void OnAlertMessage(string message) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.G(message);
      }
    }

    public override void OnHandshakeMessage(byte[] data, string info, string detail, string extra, bool[] result) {
      bool noHandler = handler == null;
      if (!noHandler) {
        handler.p(data, info, detail, extra, result);
      }
    }
  }

  internal sealed class FlowControlledConnection : FlowControlBase {
    public FlowControlledConnection(QuicConnection connection, long initialWindow, long maxWindow) : base(connection) {
      base.w = initialWindow;
      J = initialWindow;
      e = maxWindow;
    }
    public override void UpdateReceiveWindow(long bytes) {
      base.UpdateReceiveWindow(bytes);
      bool skip = !R();
      if (!skip) {
        h("On should update receive window");
        awp.SendFlowControlUpdate(false, -1L);
      }
    }
    public override long GetSendAllowance() {
      long allowance = base.GetSendAllowance();
      return allowance;
    }
    public void ExpandWindow(long size) {
      bool noGrowth = size <= J;
      if (!noGrowth) {
        J = System.Math.Min(size, e);
        K(SystemClock.L());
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
      w = initialWindow;
      J = initialWindow;
      e = maxWindow;
      A = limit;
    }
    public override void UpdateReceiveWindow(long bytes) {
      base.UpdateReceiveWindow(bytes);
      bool skip = !IsWindowOpen();
      if (!skip) {
        h("On should update receive window");
        awp.SendFlowControlUpdate(true, this.streamId);
      }
      this.connectionWindow.UpdateReceiveWindow(bytes);
    }
    public override void OnStreamAcked(long bytes) {
      base.OnStreamAcked(bytes);
      this.connectionWindow.OnStreamAcked(bytes);
    }
    public override long GetMinSendLimit() {
      long limit = System.Math.Min(base.GetMinSendLimit(), this.connectionWindow.GetMinSendLimit());
      return limit;
    }
    public bool IsWindowOpen() {
      bool open = !finished && base.R();
      return open;
    }
    public override long GetSendAllowance() {
      long previousWindow, allowance, result;
      bool active = !finished;
      if (!active) {
        result = 0L;
      } else {
        previousWindow = J;
        allowance = base.GetSendAllowance();
        bool notGrown = J <= previousWindow;
        if (!notGrown) {
          this.connectionWindow.ExpandWindow((long)(1.5 * J));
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
      lock (((ConnectionBase)this).R) {
        if (Y.ContainsKey(key)) {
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
        DictionaryUtil.M(Y, key, connection);
        connection.ReceivePacket(packet, host, port);
      }
    }

    protected internal override string ApplyOption(ConfigRequest request) {
      string id = base.ApplyOption(request);
      return id;
    }

    protected internal ServerConnection GetConnection(string key) {
      object found = DictionaryUtil.q(Y, key);
      ServerConnection connection;
      bool exists = !(found == null);
      if (!exists) {
        throw new QuicException(1008, "Invalid connectionID.");
      }
      connection = (ServerConnection)found;
      return connection;
    }

    private ServerConnection CreateConnection(string key) {
      ServerConnection connection = new ServerConnection(null, new object(), this, key);
      return connection;
    }

    public void HandlePacket(byte[] packet, string host, int port) {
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
