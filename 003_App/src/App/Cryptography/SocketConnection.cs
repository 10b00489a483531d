using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Net.Sockets;
using System.Data.CData.RSS;
using System.Data.Common;
using System.Resources;

namespace App.Cryptography {
#region SocketConnection class

	internal sealed partial class SocketConnection : ProxiedSocket, ICloneable, ICertificateValidator {

#region Constructors

		/// <summary>
		/// Connection for one accepted client socket; each callback forwards to the owning server,
		/// keyed by the endpoint string given here.
		/// </summary>
		internal SocketConnection(ConnectionServer server, Socket socket, Object mutex, string endpoint) : base(null, socket, mutex) {
			handler = null;
			handshakeStage = 0;
			isActive = false;
			target = null;
			N = ConnectionBase.ak;
			this.handler = server;
			target = endpoint;
		}

#endregion

#region Public methods
		
		public void SetLabel(string hostName) {
			if (socket.GetSecureChannel() != null) {
				socket.GetSecureChannel().SetExpectedHostName(hostName);
			}
		}

		public string GetLabel() {
			if (socket.GetSecureChannel() != null) {
				return ((TlsConnection)socket.GetSecureChannel()).GetExpectedHostName();
			}
			// Without a TLS layer the label reads as "*".
			return "*";
		}

		public override void OnSslStateChanged(bool value) {
			isActive = value;
		}

		public override bool IsSslNegotiated() {
			bool value = isActive;
			return value;
		}

		public void Dispatch(ByteSource source) {
			this.ReceiveStream(source);
		}

		public override void OnReady() {
			// When a SOCKS version is set, the next incoming message is checked against the
			// four-byte pattern in NotifyData.
			handshakeStage = IsSocksVersionSet() ? 16 : 0;
		}

		public override void NotifyStatus(int errorCode, String errorMessage) {
			handler.DropConnection(target, errorCode, errorMessage);
		}

		public override void NotifyClosed() {
			handler.RemoveFromQueue(target);
		}

		public override void NotifyData(byte[] buffer, bool isText) {
			// A four-byte message starting 20,0,0,12 right after OnReady armed the flag is
			// swallowed instead of passed on. Any other data clears the flag, so only the first
			// message is checked. A message of fewer than four bytes is passed on.
			bool compatMessage  = handshakeStage > 0 && buffer.Length >= 4 && (buffer[0] == 20 && buffer[1] == 0 && buffer[2] == 0 && buffer[3] == 12);
			if (compatMessage) {
				handshakeStage = 0;
			} else {
				handshakeStage = 0;
				handler.SendToConnection(target, buffer, isText);
			}
		}

		public override void NotifyDisconnectResult(int controlNumber, String controlText) {
			handler.FinishConnection(target, controlNumber, controlText);
		}

		public override void OnError(int traceLevel, String traceMessage){
			handler.LogConnection(target, traceLevel, traceMessage);
		}

		public override void ValidateServerCertificate(byte[] buffer, String mimeType, String suggestedFilename, String suggestedCharSet,
			bool[] flags) {
				handler.NotifyTransfer(target, buffer, mimeType, suggestedFilename, suggestedCharSet, flags);
		}

		/// <summary>
		/// destEndpoint is ignored; the transfer is always reported under this connection's own
		/// endpoint.
		/// </summary>
		public void SendRecord(String destEndpoint, byte[] buffer,
			String mimeType, String suggestedFilename, String suggestedCharSet, bool[] flags) {
				handler.NotifyTransfer(target, buffer, mimeType, suggestedFilename, suggestedCharSet, flags);
		}

		public override void LogInfo(String entityName) {
			handler.WriteEvent(target, entityName);
		}

		/// <summary>
		/// destEndpoint is ignored; the event is written under this connection's endpoint.
		/// </summary>
		public void SendText(String destEndpoint, String entityName) {
			handler.WriteEvent(target, entityName);
		}

		public void SendEnvelope(String destEndpoint, String entityName, String distinguishing, int[] lineRange,
			String[] XPaths, String[] XSLs, String[] XSLTPs) {
				handler.NotifyRequest(target, entityName, distinguishing, lineRange, XPaths,
					XSLs, XSLTPs);
		}

		public object Clone() {
			// Cloning always fails with error 702.
			throw new QuicException(702, "Clone is not supported by Connection.");
		}

#endregion
	}

#endregion
}
