// QUIC loss detection and congestion control (RFC 9002): the packets in flight, the RTT estimate, the congestion
// window, and the acknowledgements owed for received packets.
using System;
using System.Collections;
using System.Collections.Generic;

namespace App.Cryptography {
	/// <summary>A sent packet waiting for its acknowledgement.</summary>
	sealed class SentPacketInfo {
		readonly QuicPacket packet;
		/// <summary>Size in bytes.</summary>
		internal long w;
		internal readonly long Number, TimeSent;
		internal readonly bool InFlight;
		internal SentPacketInfo(QuicPacket packet, long now) {
			this.packet = packet;
			w = packet.EncodedSize;
			Number = packet.L();
			TimeSent = now;
			InFlight = packet.O();
		}
		internal QuicPacket O() {
			return packet;
		}
	}

	/// <summary>Loss detection: the sent packets of each space, the loss and probe timeout timer (J), the next packet numbers.</summary>
	sealed class LossRecovery {
		const int PacketThreshold = 3;
		readonly QuicConnection connection;
		/// <summary>Next packet number of the Initial, Handshake and application spaces.</summary>
		internal long avu, H, D;
		/// <summary>When the loss or probe timer fires (ms), 0 when unarmed.</summary>
		internal long J;
		readonly List<SentPacketInfo>[] sent = { new List<SentPacketInfo>(), new List<SentPacketInfo>(), new List<SentPacketInfo>() };
		readonly long[] largestAcked = { -1, -1, -1 }, lossTime = new long[3], lastAckEliciting = new long[3];
		int ptoCount;

		public LossRecovery(QuicConnection connection) {
			this.connection = connection;
		}
		/// <summary>Records a packet just sent.</summary>
		internal void N(QuicPacket packet) {
			int space = packet.Qp();
			SentPacketInfo info = new SentPacketInfo(packet, SystemClock.L());
			sent[space].RemoveAll(old => old.O() == packet);
			sent[space].Add(info);
			if (info.InFlight) {
				lastAckEliciting[space] = info.TimeSent;
				connection.MarkBytesAcked(info);
			}
			SetTimer();
		}
		/// <summary>Takes an ACK frame of a space: acknowledged packets, an RTT sample, and the packets it shows lost.</summary>
		internal void U(int space, AckFrame ack, long now) {
			ObjectList acked = new ObjectList();
			SentPacketInfo largest = null;
			foreach (SentPacketInfo info in sent[space].ToArray())
				if (ack.Contains(info.Number)) {
					sent[space].Remove(info);
					acked.Add(info);
					if (info.Number == ack.Largest)
						largest = info;
				}
			if (acked.Count == 0)
				return;
			largestAcked[space] = Math.Max(largestAcked[space], ack.Largest);
			if (largest != null && largest.InFlight) {
				TransportParameters peer = connection.GetPeerTransportParams();
				long ackDelay = space == 2 ? Math.Min((ack.Delay << 3) / 1000, peer == null ? 25 : peer.n) : 0;
				connection.GetCongestionController().Update(now - largest.TimeSent, ackDelay);
			}
			connection.ProcessAckFrames(acked);
			ObjectList lost = DetectLost(space, now);
			if (lost.Count > 0)
				connection.ProcessLostPackets(lost);
			ptoCount = 0;
			SetTimer();
		}
		ObjectList DetectLost(int space, long now) {
			ObjectList lost = new ObjectList();
			CongestionController rtt = connection.GetCongestionController();
			long delay = Math.Max(9 * Math.Max(rtt.LatestRtt, rtt.SmoothedRtt) / 8, 1);
			lossTime[space] = 0;
			foreach (SentPacketInfo info in sent[space].ToArray()) {
				if (info.Number > largestAcked[space])
					continue;
				if (info.TimeSent <= now - delay || largestAcked[space] >= info.Number + PacketThreshold) {
					sent[space].Remove(info);
					if (info.InFlight)
						lost.Add(info);
				} else if (lossTime[space] == 0 || info.TimeSent + delay < lossTime[space])
					lossTime[space] = info.TimeSent + delay;
			}
			if (lost.Count > 0 && connection.ShouldLogLossDetection())
				connection.LogDebug("Lost " + lost.Count + " packet(s) in space " + space);
			return lost;
		}
		void SetTimer() {
			J = 0;
			for (int space = 0; space < 3; space++)
				if (lossTime[space] > 0 && (J == 0 || lossTime[space] < J))
					J = lossTime[space];
			if (J > 0)
				return;
			int probe = ProbeSpace();
			if (probe >= 0)
				J = lastAckEliciting[probe] + ProbeTimeout(probe);
		}
		long ProbeTimeout(int space) {
			TransportParameters peer = connection.GetPeerTransportParams();
			long maxAckDelay = space == 2 && peer != null ? peer.n : 0;
			return connection.GetCongestionController().N(maxAckDelay) << Math.Min(ptoCount, 16);
		}
		/// <summary>The space whose probe timeout comes first, among those with ack-eliciting packets in flight; -1 for none.</summary>
		int ProbeSpace() {
			int best = -1;
			for (int space = 0; space < 3; space++) {
				if (space == 2 && !connection.IsHandshakeFinished())
					continue;
				if (!sent[space].Exists(info => info.InFlight))
					continue;
				if (best < 0 || lastAckEliciting[space] + ProbeTimeout(space) < lastAckEliciting[best] + ProbeTimeout(best))
					best = space;
			}
			return best;
		}
		/// <summary>The timer fired: packets past the loss time are lost, else a probe is sent.</summary>
		internal void b() {
			long now = SystemClock.L();
			for (int space = 0; space < 3; space++)
				if (lossTime[space] > 0 && lossTime[space] <= now) {
					ObjectList lost = DetectLost(space, now);
					if (lost.Count > 0)
						connection.ProcessLostPackets(lost);
					SetTimer();
					return;
				}
			int probe = ProbeSpace();
			if (probe >= 0) {
				if (connection.ShouldLogLossDetection())
					connection.LogDebug("Probe timeout in space " + probe);
				ptoCount++;
				connection.RequestProbe(probe, true);
			}
			SetTimer();
		}
		/// <summary>Takes out the sent packets that carry data of a stream the peer asked to stop.</summary>
		internal ObjectList b(long streamId) {
			ObjectList found = new ObjectList();
			foreach (SentPacketInfo info in sent[2].ToArray())
				foreach (QuicFrame frame in info.O().P())
					if (frame is StreamFrame && ((StreamFrame)frame).t == streamId) {
						sent[2].Remove(info);
						found.Add(info);
						break;
					}
			SetTimer();
			return found;
		}
		/// <summary>The oldest unacknowledged ack-eliciting packet of a space, to send again on a probe.</summary>
		internal SentPacketInfo P(int space) {
			return sent[space].Find(info => info.InFlight);
		}
		/// <summary>Drops the packets of a space whose keys are discarded; returns those that were in flight.</summary>
		internal ObjectList S(int space) {
			ObjectList dropped = new ObjectList();
			foreach (SentPacketInfo info in sent[space])
				if (info.InFlight)
					dropped.Add(info);
			sent[space].Clear();
			lossTime[space] = 0;
			SetTimer();
			return dropped;
		}
	}

	/// <summary>The RTT estimate and the probe timeout it gives.</summary>
	sealed class CongestionController {
		internal long LatestRtt, SmoothedRtt = 333, MinRtt;
		long variation = 333 / 2;
		bool sampled;
		/// <summary>Takes an RTT sample (ms) and the peer's reported ACK delay.</summary>
		internal void Update(long latest, long ackDelay) {
			LatestRtt = Math.Max(latest, 1);
			if (!sampled) {
				sampled = true;
				MinRtt = SmoothedRtt = LatestRtt;
				variation = LatestRtt / 2;
				return;
			}
			MinRtt = Math.Min(MinRtt, LatestRtt);
			long adjusted = LatestRtt >= MinRtt + ackDelay ? LatestRtt - ackDelay : LatestRtt;
			variation = (3 * variation + Math.Abs(SmoothedRtt - adjusted)) / 4;
			SmoothedRtt = (7 * SmoothedRtt + adjusted) / 8;
		}
		/// <summary>The probe timeout (ms) with the peer's max_ack_delay.</summary>
		internal long N(long maxAckDelay) {
			return SmoothedRtt + Math.Max(4 * variation, 1) + maxAckDelay;
		}
	}

	/// <summary>NewReno congestion control: the congestion window and the bytes in flight.</summary>
	sealed class PacingController {
		const long MaxDatagram = 1200;
		readonly QuicConnection connection;
		long window = 10 * MaxDatagram, inFlight, threshold = long.MaxValue, recoveryStart;

		public PacingController(QuicConnection connection) {
			this.connection = connection;
		}
		/// <summary>Bytes the window still allows.</summary>
		internal long y() {
			return window - inFlight;
		}
		/// <summary>Packets lost: their bytes leave the flight, and a new loss halves the window.</summary>
		internal void y(ObjectList lost) {
			long latest = 0;
			foreach (SentPacketInfo info in lost) {
				inFlight -= info.w;
				latest = Math.Max(latest, info.TimeSent);
			}
			if (latest > recoveryStart) {
				recoveryStart = SystemClock.L();
				window = threshold = Math.Max(window / 2, 2 * MaxDatagram);
				Log();
			}
		}
		/// <summary>An ack-eliciting packet was sent.</summary>
		internal void L(long bytes) {
			inFlight += bytes;
		}
		/// <summary>Packets acknowledged: the window grows, in slow start by their size.</summary>
		internal void K(ObjectList acked) {
			foreach (SentPacketInfo info in acked) {
				if (!info.InFlight)
					continue;
				inFlight -= info.w;
				if (info.TimeSent <= recoveryStart)
					continue;
				window += window < threshold ? info.w : MaxDatagram * info.w / window;
			}
			Log();
		}
		/// <summary>Packets of a discarded space leave the flight.</summary>
		internal void D(ObjectList discarded) {
			foreach (SentPacketInfo info in discarded)
				inFlight -= info.w;
		}
		void Log() {
			if (connection.ShouldLogCongestion())
				connection.LogDebug("Congestion window " + window + ", in flight " + inFlight);
		}
	}

	/// <summary>The packet numbers received in each space and the ACK frames owed for them.</summary>
	sealed class PendingFrameQueue {
		readonly QuicConnection connection;
		readonly SortedSet<long>[] received = { new SortedSet<long>(), new SortedSet<long>(), new SortedSet<long>() };
		readonly bool[] owed = new bool[3];
		readonly long[] largestTime = new long[3];
		long lastReceived;

		public PendingFrameQueue(QuicConnection connection) {
			this.connection = connection;
		}
		/// <summary>Records a received packet.</summary>
		internal void x(QuicPacket packet) {
			int space = packet.Qp();
			if (space > 2)
				return;
			long now = SystemClock.L();
			if (received[space].Count == 0 || packet.L() > received[space].Max)
				largestTime[space] = now;
			received[space].Add(packet.L());
			if (packet.O())
				owed[space] = true;
			lastReceived = now;
			if (connection.ShouldLogReceivedPackets())
				connection.LogDebug("Received " + packet.c());
		}
		/// <summary>An ACK frame for the space; when onlyIfOwed, only after an ack-eliciting packet came since the last one.</summary>
		internal AckFrame O(int space, bool onlyIfOwed) {
			if (received[space].Count == 0 || onlyIfOwed && !owed[space])
				return null;
			owed[space] = false;
			AckFrame ack = new AckFrame();
			long high = -1, low = -1;
			foreach (long number in received[space].Reverse()) {
				if (high < 0) {
					high = low = number;
				} else if (number == low - 1) {
					low = number;
				} else {
					ack.Ranges.Add(new[] { low, high });
					high = low = number;
				}
				if (ack.Ranges.Count >= 32)
					break;
			}
			ack.Ranges.Add(new[] { low, high });
			ack.Delay = space == 2 ? (SystemClock.L() - largestTime[space]) * 1000 >> 3 : 0;
			return ack;
		}
		/// <summary>When the last packet came (ms), 0 before any.</summary>
		internal long M() {
			return lastReceived;
		}
		/// <summary>The peer has our ACK: the numbers it covered need no further acknowledgement.</summary>
		internal void K(int space, AckFrame ack) {
			received[space].RemoveWhere(ack.Contains);
		}
	}
}
