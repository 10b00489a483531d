/*
 * Represents one accepted server-side connection, forwarding each socket-layer notification to the
 * owning ConnectionServer with this connection's endpoint string as its id. OnSslStartModeChanged
 * and NotifyData together drop one specific four-byte first message after SSL is enabled. Cipher
 * suites are read from or written to the secure channel when one exists, and cloning is refused.
 */
using System;
using System.Net.Sockets;

namespace App.Cryptography {
#region SocketConnection class

	internal sealed partial class SocketConnection : ProxiedSocket, ICloneable, ICertificateValidator {

#region Constructors

		/// <summary>
		/// The base receives null, the accepted socket and the context. The fields are reset, and
		/// then handler and connectionId are set from the arguments.
		/// </summary>
		internal SocketConnection(ConnectionServer server, Socket socket, Object context, string endpoint) : base(null, socket, context) {
			handler = null;
			handshakeStage = 0;
			requireClientCertificate = false;
			connectionId = null;
			N = ConnectionBase.EmptyBytes;
			this.handler = server;
			connectionId = endpoint;
		}

#endregion

#region Public methods
		
		/// <summary>
		/// Without a secure channel the value is not kept, and GetCipherSuites then returns "*".
		/// </summary>
		public void SetCipherSuites(string cipherSuites) {
			if (socket.GetSecureChannel() != null) {
				socket.GetSecureChannel().SetCipherSuites(cipherSuites);
			}
		}

		public string GetCipherSuites() {
			if (socket.GetSecureChannel() != null) {
				return ((TlsConnection)socket.GetSecureChannel()).GetCipherSuites();
			}
			// Without a TLS layer the cipher suites read as "*".
			return "*";
		}

		public override void SetRequireClientCertificate(bool value) {
			requireClientCertificate = value;
		}

		public override bool GetRequireClientCertificate() {
			return requireClientCertificate;
		}

		public override void OnSslStartModeChanged() {
			// When SSL is enabled, the next incoming message is checked against the
			// four-byte pattern in NotifyData.
			handshakeStage = IsSslEnabled() ? 16 : 0;
		}

		/// <summary>
		/// Every notification passes connectionId so the server can tell which connection the event
		/// belongs to.
		/// </summary>
		public override void NotifyConnected(int code, String description) {
			handler.OnConnectionConnected(connectionId, code, description);
		}

		public override void NotifyReadyToSend() {
			handler.OnConnectionReadyToSend(connectionId);
		}

		public override void NotifyData(byte[] data, bool lineComplete) {
			// A four-byte message starting 20,0,0,12 right after OnSslStartModeChanged armed the flag is
			// swallowed instead of passed on. Any other data clears the flag, so only the first
			// message is checked. A message of fewer than four bytes is passed on.
			bool compatMessage  = handshakeStage > 0 && data.Length >= 4 && (data[0] == 20 && data[1] == 0 && data[2] == 0 && data[3] == 12);
			if (compatMessage) {
				handshakeStage = 0;
			} else {
				handshakeStage = 0;
				handler.OnConnectionDataIn(connectionId, data, lineComplete);
			}
		}

		public override void NotifyDisconnectResult(int code, String description) {
			handler.OnConnectionDisconnected(connectionId, code, description);
		}

		public override void OnError(int code, String description){
			handler.OnConnectionError(connectionId, code, description);
		}

		public override void ValidateServerCertificate(byte[] certData, String subject, String issuer, String status,
			bool[] accept) {
				// The accept array is passed by reference, so any value the server writes into it
				// is seen by the caller.
				handler.NotifyCertificate(connectionId, certData, subject, issuer, status, accept);
		}

		public void SendRecord(String destEndpoint, byte[] certificate,
			String subject, String issuer, String status, bool[] accept) {
				handler.NotifyCertificate(connectionId, certificate, subject, issuer, status, accept);
		}

		public override void LogInfo(String message) {
			handler.NotifyConnectionLog(connectionId, message);
		}

		public void SendText(String destEndpoint, String message) {
			handler.NotifyConnectionLog(connectionId, message);
		}

		public void SendEnvelope(String destEndpoint, String entityName, String distinguishing, int[] lineRange,
			String[] XPaths, String[] XSLs, String[] XSLTPs) {
				handler.NotifyRequest(connectionId, entityName, distinguishing, lineRange, XPaths,
					XSLs, XSLTPs);
		}

		public object Clone() {
			throw new ErrorCodeException(702, "Clone is not supported by Connection.");
		}

#endregion
	}

#endregion
}
