// The members UdpSocketComponent and the QUIC classes take from ServerContext, the local address list,
// and BaseConnection: UdpSocketComponent seen under the names QuicConnection and InitialPacketRouter use.
using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace App.Cryptography {
	abstract partial class ServerContext {
		int logLevel;
		public virtual int GetLogLevel() {
			return logLevel;
		}
		public virtual void SetLogLevel(int level) {
			logLevel = level;
		}
		/// <summary>Forgets the last error and the running deadline.</summary>
		internal virtual void ResetConnection() {
			ClearLastError();
			StopTimer();
		}
		/// <summary>AbsoluteTimeout: the deadline of a blocking operation is kept across its steps.</summary>
		internal void SetAbsoluteTimeout(bool absolute) {
			KeepDeadline = absolute;
		}
		internal bool GetAbsoluteTimeout() {
			return KeepDeadline;
		}
	}

	static class NetworkAddressList {
		/// <summary>The addresses of the local interfaces, IPv6 or IPv4 ones.</summary>
		internal static ArrayList GetLocalAddresses(bool ipv6) {
			ArrayList addresses = new ArrayList();
			AddressFamily family = ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
				foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
					if (unicast.Address.AddressFamily == family)
						addresses.Add(unicast.Address);
			return addresses;
		}
	}

	/// <summary>UdpSocketComponent under the names the QUIC classes use for its events and calls.</summary>
	internal class BaseConnection : UdpSocketComponent {
		/// <summary>The router's connections by "host:port".</summary>
		protected Hashtable Connections = new Hashtable();
		/// <summary>The sender thread runs in the background, so it never keeps the process alive.</summary>
		protected bool UseBackgroundThreads = true;

		public BaseConnection(object owner, object context) : base(context ?? new object()) {
		}
		public BaseConnection() : this(null, null) {
		}
		public override void Reinitialize() {
			ResetForReuse();
		}
		public virtual void ResetForReuse() {
			ResetState();
		}
		public override void OnDataReceived(byte[] data, string address, int port) {
			ReceivePacket(data, address, port);
		}
		public virtual void ReceivePacket(byte[] data, string host, int port) {
			ProcessInitialPacket(data, host, port);
		}
		public virtual void ProcessInitialPacket(byte[] data, string host, int port) {
		}
		public override void OnSendReady() {
			OnReadyToSend();
		}
		public virtual void OnReadyToSend() {
		}
		public override void OnError(int code, string message) {
			ReportError(code, message);
		}
		public virtual void ReportError(int code, string message) {
		}
		internal void ReportException(Exception error) {
			ErrorCodeException wrapped = error as ErrorCodeException ?? new ErrorCodeException(error);
			SetLastError(wrapped);
			ReportError(wrapped.GetErrorCode(), wrapped.Message);
		}
	}
}
