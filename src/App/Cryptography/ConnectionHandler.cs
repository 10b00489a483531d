// The QUIC client component: it owns the ConnectionForwarder (a QuicConnection) and raises that connection's events.
namespace App.Cryptography {
	internal class ConnectionHandler {
		readonly ConnectionForwarder connection;

		public ConnectionHandler() {
			connection = new ConnectionForwarder(this, new object());
		}
		public void Connect(string host, int port) {
			connection.SetServerName(host);
			connection.Connect(host, port);
		}
		public void Close() {
			connection.Close();
		}
		public bool IsConnected() {
			return connection.IsConnected();
		}
		public long OpenStream(bool bidirectional) {
			return bidirectional ? connection.OpenStream() : connection.OpenUnidirectionalStream();
		}
		/// <summary>Writes data on a stream; fin ends the stream's sending side after it.</summary>
		public void SendData(long streamId, byte[] data, bool fin) {
			connection.QueueStreamData(streamId, data, 0, data.Length, fin);
		}
		/// <summary>Reads ("Name") or sets ("Name=Value") a setting.</summary>
		public string Config(string setting) {
			return connection.ApplyOption(new ConfigRequest(setting));
		}

		internal void RaiseTrace(string name, int level, string message) {
			OnLog(level, name + ": " + message, "TRACE");
		}
		internal void RaiseStreamData(long streamId, byte[] data, int offset, int count) {
			OnStreamData(streamId, PacketUtil.SubArray(data, offset, count));
		}
		internal void RaiseAlert(string message) {
			OnLog(1, message, "ALERT");
		}

		public virtual void OnConnected(int code, string description) {
		}
		public virtual void OnDisconnected(int code, string description) {
		}
		public virtual void OnError(int code, string description) {
		}
		public virtual void OnLog(int level, string message, string type) {
		}
		public virtual void OnStreamOpened(long streamId) {
		}
		public virtual void OnStreamData(long streamId, byte[] data) {
		}
		public virtual void OnStreamReset(long streamId) {
		}
		public virtual void OnStreamClosed(long streamId) {
		}
		/// <summary>The server's certificate: accept[0] comes in true when it is trusted for the host; set it to accept or refuse.</summary>
		public virtual void OnSSLServerAuthentication(byte[] certificate, string subject, string issuer, string status, bool[] accept) {
		}
	}
}
