// The fields of QuicConnection, which its other part uses and does not declare, and the shared helpers it calls.
using System.Collections;

namespace App.Cryptography {
	partial class QuicConnection {
		/// <summary>The router of a server connection; null for a client.</summary>
		InitialPacketRouter packetRouter;
		/// <summary>QUIC version.</summary>
		int version;
		bool atu;
		TlsSession tls;
		/// <summary>This endpoint's transport parameters, and the peer's.</summary>
		TransportParameters localParameters, peerParameters;
		/// <summary>The connection IDs.</summary>
		QuicConnectionIds connectionIds;
		StreamManager streamManager;
		LossRecovery lossRecovery;
		/// <summary>The acknowledgements owed.</summary>
		AckTracker ackTracker;
		/// <summary>The RTT estimate.</summary>
		RttEstimator rttEstimator;
		/// <summary>The congestion window.</summary>
		CongestionWindow congestionWindow;
		/// <summary>The connection's flow-control window.</summary>
		FlowControlledConnection flowControl;
		bool X;
		/// <summary>State: 0 idle, 1 connecting, 2 after Retry, 3 handshake, 4 connected, 5 closing, 7 closed.</summary>
		int state;
		System.Threading.Thread senderThread;
		/// <summary>The probe the sender thread sends next: 0 none, 1 Initial, 2 Handshake, 3 application.</summary>
		int probeRequest;
		/// <summary>The socket can take a datagram.</summary>
		bool socketWritable;
		/// <summary>Handshake finished; an ACK of a Handshake packet came.</summary>
		bool handshakeFinished, handshakeAckReceived;
		/// <summary>The IDs of the streams scheduled to send.</summary>
		Hashtable scheduledStreamIds;
		/// <summary>Streams scheduled to send; frames waiting for a 1-RTT packet; Initial and Handshake packets to send.</summary>
		ObjectList scheduledStreams, pendingFrames, queuedPackets;
		/// <summary>Initial keys discarded; Handshake keys discarded.</summary>
		bool initialKeysDiscarded, handshakeKeysDiscarded;
		/// <summary>Idle timeout (ms), the time of the last send, the time of the last receive.</summary>
		long idleTimeoutMs, lastReceiveTime, idleStart;
		/// <summary>Retry token.</summary>
		byte[] retryToken;
		/// <summary>Connection window: initial and maximum; stream window: initial and maximum.</summary>
		long initialConnectionWindow, maxConnectionWindow, initialStreamWindow, maxStreamWindow;
		/// <summary>KeepAlive, and the LogCongestionControl, LogFlowControl, LogRTT, LogLossDetection, LogReceivedPackets, UseBidirectionalStream settings.</summary>
		bool keepAlive, logCongestionControl, logFlowControl, logRtt, logLossDetection, logReceivedPackets, useBidirectionalStream;
		/// <summary>ConnectionTimeout (s), MaxCloseDelay (s).</summary>
		int connectionTimeout, maxCloseDelay;
		/// <summary>The buffer datagrams are encoded into.</summary>
		PacketBuffer sendBuffer;
		/// <summary>The Initial and the Handshake CRYPTO streams.</summary>
		CryptoStreamBuffer initialCrypto, handshakeCrypto;
		/// <summary>Handshake and 1-RTT datagrams that came before their keys.</summary>
		ObjectList pendingHandshakeDatagrams, pendingAppDatagrams;
		/// <summary>The arguments of the stream action: stream, data, offset, length, FIN.</summary>
		long actionStreamId;
		byte[] actionData;
		int actionOffset, actionLength;
		bool actionFin;
		/// <summary>Write without waiting for the acknowledgement.</summary>
		bool writeDirect;
		/// <summary>Error code of a stream reset.</summary>
		long resetErrorCode;
	}

	static partial class DictionaryUtil {
		internal static object GetEntry(Hashtable table, object key) {
			return table[key];
		}
		internal static void SetEntry(Hashtable table, object key, object value) {
			table[key] = value;
		}
	}
}
