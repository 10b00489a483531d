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
		internal long Size;
		internal readonly long Number, TimeSent;
		internal readonly bool InFlight;
		internal SentPacketInfo(QuicPacket packet, long now) {
			this.packet = packet;
			Size = packet.EncodedSize;
			Number = packet.GetPacketNumber();
			TimeSent = now;
			InFlight = packet.IsAckEliciting();
		}
		internal QuicPacket GetPacket() {
			return packet;
		}
	}

	/// <summary>Loss detection: the sent packets of each space, the loss and probe timeout timer (TimerDeadline), the next packet numbers.</summary>
	sealed class LossRecovery {
		const int PacketThreshold = 3;
		readonly QuicConnection connection;
		/// <summary>Next packet number of the Initial, Handshake and application spaces.</summary>
		internal long NextInitialNumber, NextHandshakeNumber, NextAppNumber;
		/// <summary>When the loss or probe timer fires (ms), 0 when unarmed.</summary>
		internal long TimerDeadline;
		readonly List<SentPacketInfo>[] sent = { new List<SentPacketInfo>(), new List<SentPacketInfo>(), new List<SentPacketInfo>() };
		readonly long[] largestAcked = { -1, -1, -1 }, lossTime = new long[3], lastAckEliciting = new long[3];
		int ptoCount;

		public LossRecovery(QuicConnection connection) {
			this.connection = connection;
		}
		/// <summary>Records a packet just sent.</summary>
		internal void OnPacketSent(QuicPacket packet) {
			int space = packet.GetSpace();
			SentPacketInfo info = new SentPacketInfo(packet, SystemClock.CurrentTimeMillis());
			sent[space].RemoveAll(old => old.GetPacket() == packet);
			sent[space].Add(info);
			if (info.InFlight) {
				lastAckEliciting[space] = info.TimeSent;
				connection.AddBytesInFlight(info);
			}
			SetTimer();
		}
		/// <summary>Takes an ACK frame of a space: acknowledged packets, an RTT sample, and the packets it shows lost.</summary>
		internal void OnAckReceived(int space, AckFrame ack, long now) {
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
				long ackDelay = space == 2 ? Math.Min((ack.Delay << 3) / 1000, peer == null ? 25 : peer.MaxAckDelay) : 0;
				connection.GetRttEstimator().Update(now - largest.TimeSent, ackDelay);
			}
			connection.ProcessAckedPackets(acked);
			ObjectList lost = DetectLost(space, now);
			if (lost.Count > 0)
				connection.ProcessLostPackets(lost);
			ptoCount = 0;
			SetTimer();
		}
		ObjectList DetectLost(int space, long now) {
			ObjectList lost = new ObjectList();
			RttEstimator rtt = connection.GetRttEstimator();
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
			TimerDeadline = 0;
			for (int space = 0; space < 3; space++)
				if (lossTime[space] > 0 && (TimerDeadline == 0 || lossTime[space] < TimerDeadline))
					TimerDeadline = lossTime[space];
			if (TimerDeadline > 0)
				return;
			int probe = ProbeSpace();
			if (probe >= 0)
				TimerDeadline = lastAckEliciting[probe] + ProbeTimeout(probe);
		}
		long ProbeTimeout(int space) {
			TransportParameters peer = connection.GetPeerTransportParams();
			long maxAckDelay = space == 2 && peer != null ? peer.MaxAckDelay : 0;
			return connection.GetRttEstimator().GetProbeTimeout(maxAckDelay) << Math.Min(ptoCount, 16);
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
		internal void OnTimerFired() {
			long now = SystemClock.CurrentTimeMillis();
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
		internal ObjectList TakeStreamPackets(long streamId) {
			ObjectList found = new ObjectList();
			foreach (SentPacketInfo info in sent[2].ToArray())
				foreach (QuicFrame frame in info.GetPacket().GetFrames())
					if (frame is StreamFrame && ((StreamFrame)frame).StreamId == streamId) {
						sent[2].Remove(info);
						found.Add(info);
						break;
					}
			SetTimer();
			return found;
		}
		/// <summary>The oldest unacknowledged ack-eliciting packet of a space, to send again on a probe.</summary>
		internal SentPacketInfo GetProbeCandidate(int space) {
			return sent[space].Find(info => info.InFlight);
		}
		/// <summary>Drops the packets of a space whose keys are discarded; returns those that were in flight.</summary>
		internal ObjectList DiscardSpace(int space) {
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
	sealed class RttEstimator {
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
		internal long GetProbeTimeout(long maxAckDelay) {
			return SmoothedRtt + Math.Max(4 * variation, 1) + maxAckDelay;
		}
	}

	/// <summary>NewReno congestion control: the congestion window and the bytes in flight.</summary>
	sealed class CongestionWindow {
		const long MaxDatagram = 1200;
		readonly QuicConnection connection;
		long window = 10 * MaxDatagram, inFlight, threshold = long.MaxValue, recoveryStart;

		public CongestionWindow(QuicConnection connection) {
			this.connection = connection;
		}
		/// <summary>Bytes the window still allows.</summary>
		internal long GetAvailable() {
			return window - inFlight;
		}
		/// <summary>Packets lost: their bytes leave the flight, and a new loss halves the window.</summary>
		internal void OnPacketsLost(ObjectList lost) {
			long latest = 0;
			foreach (SentPacketInfo info in lost) {
				inFlight -= info.Size;
				latest = Math.Max(latest, info.TimeSent);
			}
			if (latest > recoveryStart) {
				recoveryStart = SystemClock.CurrentTimeMillis();
				window = threshold = Math.Max(window / 2, 2 * MaxDatagram);
				Log();
			}
		}
		/// <summary>An ack-eliciting packet was sent.</summary>
		internal void AddInFlight(long bytes) {
			inFlight += bytes;
		}
		/// <summary>Packets acknowledged: the window grows, in slow start by their size.</summary>
		internal void OnPacketsAcked(ObjectList acked) {
			foreach (SentPacketInfo info in acked) {
				if (!info.InFlight)
					continue;
				inFlight -= info.Size;
				if (info.TimeSent <= recoveryStart)
					continue;
				window += window < threshold ? info.Size : MaxDatagram * info.Size / window;
			}
			Log();
		}
		/// <summary>Packets of a discarded space leave the flight.</summary>
		internal void OnPacketsDiscarded(ObjectList discarded) {
			foreach (SentPacketInfo info in discarded)
				inFlight -= info.Size;
		}
		void Log() {
			if (connection.ShouldLogCongestion())
				connection.LogDebug("Congestion window " + window + ", in flight " + inFlight);
		}
	}

	/// <summary>The packet numbers received in each space and the ACK frames owed for them.</summary>
	sealed class AckTracker {
		readonly QuicConnection connection;
		readonly SortedSet<long>[] received = { new SortedSet<long>(), new SortedSet<long>(), new SortedSet<long>() };
		readonly bool[] owed = new bool[3];
		readonly long[] largestTime = new long[3];
		long lastReceived;

		public AckTracker(QuicConnection connection) {
			this.connection = connection;
		}
		/// <summary>Records a received packet.</summary>
		internal void OnPacketReceived(QuicPacket packet) {
			int space = packet.GetSpace();
			if (space > 2)
				return;
			long now = SystemClock.CurrentTimeMillis();
			if (received[space].Count == 0 || packet.GetPacketNumber() > received[space].Max)
				largestTime[space] = now;
			received[space].Add(packet.GetPacketNumber());
			if (packet.IsAckEliciting())
				owed[space] = true;
			lastReceived = now;
			if (connection.ShouldLogReceivedPackets())
				connection.LogDebug("Received " + packet.Describe());
		}
		/// <summary>An ACK frame for the space; when onlyIfOwed, only after an ack-eliciting packet came since the last one.</summary>
		internal AckFrame BuildAckFrame(int space, bool onlyIfOwed) {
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
			ack.Delay = space == 2 ? (SystemClock.CurrentTimeMillis() - largestTime[space]) * 1000 >> 3 : 0;
			return ack;
		}
		/// <summary>When the last packet came (ms), 0 before any.</summary>
		internal long GetLastReceiveTime() {
			return lastReceived;
		}
		/// <summary>The peer has our ACK: the numbers it covered need no further acknowledgement.</summary>
		internal void OnAckAcknowledged(int space, AckFrame ack) {
			received[space].RemoveWhere(ack.Contains);
		}
	}
}
