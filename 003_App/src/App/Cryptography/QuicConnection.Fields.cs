// The fields of QuicConnection, which its other part uses and does not declare, and the shared helpers it calls.
using System.Collections;

namespace App.Cryptography {
	partial class QuicConnection {
		/// <summary>The router of a server connection; null for a client.</summary>
		InitialPacketRouter ats;
		/// <summary>QUIC version.</summary>
		int att;
		bool atu;
		TlsSession atv;
		/// <summary>This endpoint's transport parameters, and the peer's.</summary>
		TransportParameters q, g;
		/// <summary>The connection IDs.</summary>
		CryptoKeys atw;
		new StreamManager Y;
		LossRecovery atx;
		/// <summary>The acknowledgements owed.</summary>
		PendingFrameQueue aty;
		/// <summary>The RTT estimate.</summary>
		CongestionController atz;
		/// <summary>The congestion window.</summary>
		PacingController aua;
		/// <summary>The connection's flow-control window.</summary>
		FlowControlledConnection aub;
		bool X;
		/// <summary>State: 0 idle, 1 connecting, 2 after Retry, 3 handshake, 4 connected, 5 closing, 7 closed.</summary>
		int auc;
		System.Threading.Thread aud;
		/// <summary>The probe the sender thread sends next: 0 none, 1 Initial, 2 Handshake, 3 application.</summary>
		int aue;
		/// <summary>The socket can take a datagram.</summary>
		bool K;
		/// <summary>Handshake finished; an ACK of a Handshake packet came.</summary>
		bool auf, aug;
		/// <summary>The IDs of the streams scheduled to send.</summary>
		Hashtable auh;
		/// <summary>Streams scheduled to send; frames waiting for a 1-RTT packet; Initial and Handshake packets to send.</summary>
		ObjectList s, aui, e;
		/// <summary>Initial keys discarded; Handshake keys discarded.</summary>
		bool auj, m;
		/// <summary>Idle timeout (ms), the time of the last send, the time of the last receive.</summary>
		long auk, aul, aum;
		/// <summary>Retry token.</summary>
		byte[] aun;
		/// <summary>Connection window: initial and maximum; stream window: initial and maximum.</summary>
		long auo, aup, auq, aur;
		/// <summary>KeepAlive, and the LogCongestionControl, LogFlowControl, LogRTT, LogLossDetection, LogReceivedPackets, UseBidirectionalStream settings.</summary>
		bool aus, n, aut, auu, auv, auw, aux;
		/// <summary>ConnectionTimeout (s), MaxCloseDelay (s).</summary>
		int auy, auz;
		/// <summary>The buffer datagrams are encoded into.</summary>
		PacketBuffer G;
		/// <summary>The Initial and the Handshake CRYPTO streams.</summary>
		CryptoStreamBuffer ava, avb;
		/// <summary>Handshake and 1-RTT datagrams that came before their keys.</summary>
		ObjectList avc, avd;
		/// <summary>The arguments of the stream action: stream, data, offset, length, FIN.</summary>
		long ave;
		byte[] avf;
		int avg, avh;
		bool avi;
		/// <summary>Write without waiting for the acknowledgement.</summary>
		bool avj;
		/// <summary>Error code of a stream reset.</summary>
		long avk;
	}

	static partial class DictionaryUtil {
		internal static object q(Hashtable table, object key) {
			return table[key];
		}
		internal static void M(Hashtable table, object key, object value) {
			table[key] = value;
		}
	}

	sealed partial class ConfigRequest {
		internal string K() {
			return Name;
		}
	}
}
