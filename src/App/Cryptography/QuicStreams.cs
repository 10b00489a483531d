// QUIC streams (RFC 9000 sections 2-4): the flow-control base, the stream table, one stream's send and receive
// sides, and the reassembly buffer of a CRYPTO stream.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace App.Cryptography {
	/// <summary>
	/// One flow-control window: ReceiveLimit the receive limit advertised, ReceiveWindow the receive window size (grown by auto-tuning up to MaxReceiveWindow),
	/// SendLimit the send limit the peer allows.
	/// </summary>
	class FlowControlBase {
		protected internal long ReceiveLimit, ReceiveWindow, MaxReceiveWindow, SendLimit;
		protected internal QuicConnection Connection;
		long bytesSent, bytesRead, lastBlockedAt, epochStart, epochOffset;

		public FlowControlBase(QuicConnection connection) {
			Connection = connection;
			epochStart = SystemClock.CurrentTimeMillis();
		}
		/// <summary>Counts bytes received and delivered.</summary>
		public virtual void UpdateReceiveWindow(long bytes) {
			bytesRead += bytes;
		}
		/// <summary>Counts bytes sent.</summary>
		public virtual void AddBytesSent(long bytes) {
			bytesSent += bytes;
		}
		/// <summary>The new receive limit to advertise when an update is due (growing the window if the peer sends fast), else 0.</summary>
		public virtual long NextReceiveLimit() {
			if (!IsReceiveUpdateDue())
				return 0;
			AdjustWindow();
			ReceiveLimit = bytesRead + ReceiveWindow;
			return ReceiveLimit;
		}
		/// <summary>The bytes the peer still lets us send.</summary>
		public virtual long GetMinSendLimit() {
			return GetSendCredit();
		}
		/// <summary>An update of the receive limit is due: less than three quarters of the window are left.</summary>
		internal bool IsReceiveUpdateDue() {
			return ReceiveLimit - bytesRead <= ReceiveWindow * 3 / 4;
		}
		void AdjustWindow() {
			long readInEpoch = bytesRead - epochOffset, rtt = Connection.GetRttEstimator().SmoothedRtt;
			if (readInEpoch <= ReceiveWindow / 4 || rtt == 0)
				return;
			long now = SystemClock.CurrentTimeMillis();
			if (now - epochStart < 4 * readInEpoch * rtt / ReceiveWindow) {
				long grown = Math.Min(2 * ReceiveWindow, MaxReceiveWindow);
				if (grown > ReceiveWindow)
					Log("Increasing receive window to " + grown);
				ReceiveWindow = grown;
			}
			StartTuningPeriod(now);
		}
		internal void Log(string message) {
			if (Connection.ShouldLogFlowControl())
				Connection.LogDebug(ToString() + ": " + message);
		}
		/// <summary>Starts a new auto-tuning period.</summary>
		internal void StartTuningPeriod(long now) {
			epochStart = now;
			epochOffset = bytesRead;
		}
		/// <summary>The peer raises the send limit (MAX_DATA, MAX_STREAM_DATA).</summary>
		public void UpdateSendLimit(long max) {
			if (max > SendLimit)
				SendLimit = max;
		}
		public long GetSendLimit() {
			return SendLimit;
		}
		public long GetSendCredit() {
			return Math.Max(0, SendLimit - bytesSent);
		}
		/// <summary>Newly blocked by the send limit: true once per limit.</summary>
		public bool IsNewlyBlocked() {
			if (GetSendCredit() != 0 || SendLimit == lastBlockedAt)
				return false;
			lastBlockedAt = SendLimit;
			return true;
		}
		/// <summary>The receive limit to send in MAX_DATA or MAX_STREAM_DATA.</summary>
		public long CurrentWindow() {
			long update = NextReceiveLimit();
			return update > 0 ? update : ReceiveLimit;
		}
		public override string ToString() {
			return "send " + bytesSent + "/" + SendLimit + ", received " + bytesRead + "/" + ReceiveLimit + " (window " + ReceiveWindow + ")";
		}
	}

	/// <summary>The streams of a connection by ID, with the stream count limits of both sides.</summary>
	sealed class StreamManager {
		readonly QuicConnection connection;
		readonly Hashtable streams = new Hashtable();
		readonly Hashtable closed = new Hashtable();
		long openedBidi, openedUni, peerMaxBidi, peerMaxUni, localMaxBidi, localMaxUni;

		public StreamManager(QuicConnection connection) {
			this.connection = connection;
		}
		/// <summary>Opens a stream of this endpoint; null past the peer's limit.</summary>
		internal QuicStream OpenStream(bool bidirectional, bool client) {
			long index = bidirectional ? openedBidi : openedUni;
			if (index >= (bidirectional ? peerMaxBidi : peerMaxUni))
				return null;
			if (bidirectional)
				openedBidi++;
			else
				openedUni++;
			return Add(index << 2 | (client ? 0L : 1L) | (bidirectional ? 0L : 2L));
		}
		QuicStream Add(long id) {
			bool local = (id & 1) == (connection.IsDetached() ? 0 : 1), bidirectional = (id & 2) == 0;
			TransportParameters peer = connection.GetPeerTransportParams();
			long sendLimit = peer == null || !bidirectional && !local ? 0 : !bidirectional ? peer.Uni : local ? peer.BidiRemote : peer.BidiLocal;
			QuicStream stream = new QuicStream(connection, id, local || bidirectional, !local || bidirectional,
				new FlowControlledStream(connection, id, connection.GetInitialStreamWindow(), connection.GetMaxStreamWindow(), sendLimit));
			streams[id] = stream;
			return stream;
		}
		/// <summary>Removes a finished stream.</summary>
		internal void Remove(long id) {
			streams.Remove(id);
			closed[id] = true;
		}
		internal QuicStream Get(long id) {
			return (QuicStream)streams[id];
		}
		internal ObjectList GetAll() {
			ObjectList list = new ObjectList();
			list.AddRange(streams.Values);
			return list;
		}
		internal void SetPeerMaxUni(long max) {
			peerMaxUni = max;
		}
		internal void SetPeerMaxBidi(long max) {
			peerMaxBidi = max;
		}
		internal long GetPeerMaxBidi() {
			return peerMaxBidi;
		}
		internal long GetPeerMaxUni() {
			return peerMaxUni;
		}
		internal bool IsClosed(long id) {
			return closed.ContainsKey(id);
		}
		/// <summary>A stream the peer opens with its first frame; null for one of ours that is not open or past our limit.</summary>
		internal QuicStream AcceptRemoteStream(long id) {
			if ((id & 1) == (connection.IsDetached() ? 0 : 1))
				return null;
			if ((id >> 2) >= ((id & 2) == 0 ? localMaxBidi : localMaxUni))
				return null;
			return Add(id);
		}
		/// <summary>Ends all streams.</summary>
		internal void RemoveAll() {
			foreach (long id in new ArrayList(streams.Keys))
				Remove(id);
		}
		internal void SetLocalMaxBidi(long max) {
			localMaxBidi = max;
		}
		internal void SetLocalMaxUni(long max) {
			localMaxUni = max;
		}
	}

	/// <summary>One stream: the bytes written and what of them is sent, lost or acknowledged; the bytes received in order.</summary>
	sealed class QuicStream {
		const int SendBufferLimit = 1024 * 1024;
		readonly QuicConnection connection;
		readonly long id;
		readonly FlowControlledStream flow;
		readonly MemoryStream sendData = new MemoryStream();
		readonly List<long[]> resend = new List<long[]>();
		readonly CryptoStreamBuffer received = new CryptoStreamBuffer();
		long sendOffset, ackedBytes, finalSize = -1, resetError;
		bool finRequested, finSent, finAcked, receiveDone, resetRequested, resetSent;
		int taken;

		internal QuicStream(QuicConnection connection, long id, bool sends, bool receives, FlowControlledStream flow) {
			this.connection = connection;
			this.id = id;
			this.flow = flow;
			finSent = finAcked = !sends;
			receiveDone = !receives;
		}
		internal long GetId() {
			return id;
		}
		internal FlowControlledStream GetFlowControl() {
			return flow;
		}
		/// <summary>The stream is ending: reset, or its FIN sent and its receive side done.</summary>
		internal bool IsEnding() {
			return resetRequested || finSent && receiveDone;
		}
		/// <summary>The next STREAM frame of at most maxBytes: lost data first, then new data within the flow-control limits.</summary>
		internal StreamFrame NextFrame(int maxBytes) {
			if (resetRequested)
				return null;
			if (resend.Count > 0) {
				long[] range = resend[0];
				int count = (int)Math.Min(range[1], maxBytes - StreamFrame.HeaderSize(id, range[0], maxBytes));
				if (count <= 0 && range[1] > 0)
					return null;
				bool fin = range[2] != 0 && count == range[1];
				if (count == range[1])
					resend.RemoveAt(0);
				else
					resend[0] = new[] { range[0] + count, range[1] - count, range[2] };
				return new StreamFrame(id, range[0], Slice(range[0], count), fin);
			}
			long unsent = sendData.Length - sendOffset;
			int size = (int)Math.Max(0, Math.Min(Math.Min(unsent, flow.GetMinSendLimit()), maxBytes - StreamFrame.HeaderSize(id, sendOffset, maxBytes)));
			bool sendFin = finRequested && !finSent && size == unsent;
			if (size == 0 && !sendFin)
				return null;
			StreamFrame frame = new StreamFrame(id, sendOffset, Slice(sendOffset, size), sendFin);
			sendOffset += size;
			flow.AddBytesSent(size);
			if (sendFin)
				finSent = true;
			return frame;
		}
		byte[] Slice(long offset, int count) {
			return PacketUtil.SubArray(sendData.GetBuffer(), (int)offset, count);
		}
		/// <summary>The frames that end a reset stream.</summary>
		internal ObjectList GetClosingFrames() {
			ObjectList frames = new ObjectList();
			if (resetRequested && !resetSent) {
				frames.Add(new ResetStreamFrame(id, resetError, sendOffset));
				resetSent = true;
			}
			return frames;
		}
		/// <summary>A STREAM frame of this stream was lost: its bytes go out again.</summary>
		internal void OnFrameLost(StreamFrame lost) {
			if (!resetRequested)
				resend.Add(new[] { lost.Offset, lost.Data.Length, lost.Fin ? 1L : 0L });
		}
		/// <summary>Something is left to send.</summary>
		internal bool HasDataToSend() {
			return !resetRequested && (resend.Count > 0 || sendOffset < sendData.Length || finRequested && !finSent);
		}
		/// <summary>Takes a received STREAM frame; returns the bytes that now follow in order, or null.</summary>
		internal byte[] Receive(StreamFrame frame) {
			if (frame.Fin)
				finalSize = frame.Offset + frame.Data.Length;
			received.Store(frame.Offset, frame.Data);
			byte[] ready = received.TakeReady();
			if (finalSize >= 0 && received.GetDeliveredLength() >= finalSize)
				receiveDone = true;
			return ready.Length > 0 ? ready : null;
		}
		/// <summary>A STREAM frame of this stream was acknowledged.</summary>
		internal void OnFrameAcked(StreamFrame acked) {
			ackedBytes += acked.Data.Length;
			if (acked.Fin)
				finAcked = true;
		}
		/// <summary>The send side can still be reset.</summary>
		internal bool CanReset() {
			return !resetRequested && !finAcked;
		}
		internal void Reset(long error) {
			resetRequested = true;
			resetError = error;
			resend.Clear();
		}
		/// <summary>Keeps all data to send (a FIN after it when fin); flow control decides when it goes. GetBytesTaken() tells how much was taken.</summary>
		internal void Write(byte[] data, int offset, int length, bool fin) {
			if (resetRequested || finRequested)
				throw new ErrorCodeException(202, "The stream is closed for sending.");
			taken = length;
			sendData.Write(data, offset, taken);
			finRequested = fin;
		}
		internal bool CanAcceptData() {
			return sendData.Length - ackedBytes < SendBufferLimit;
		}
		internal int GetBytesTaken() {
			return taken;
		}
		/// <summary>Written data or its FIN are not yet acknowledged.</summary>
		internal bool HasUnackedData() {
			return !resetRequested && (ackedBytes < sendData.Length || finRequested && !finAcked);
		}
		/// <summary>The peer reset its sending side.</summary>
		internal void OnPeerReset(ResetStreamFrame frame) {
			receiveDone = true;
			received.Drop();
			connection.OnStreamAborted(id);
		}
		/// <summary>The peer asks us to stop sending: the stream is reset with its error code.</summary>
		internal void OnStopSending(StopSendingFrame frame) {
			if (CanReset()) {
				Reset(frame.Error);
				connection.QueuePendingFrame((QuicFrame)GetClosingFrames()[0]);
			}
		}
		/// <summary>0 open, 1 FIN sent, 2 all received, 3 both.</summary>
		internal int GetState() {
			return (finSent ? 1 : 0) | (receiveDone ? 2 : 0);
		}
	}

	/// <summary>The bytes of one CRYPTO stream, or of a stream's receive side, put back in order.</summary>
	sealed class CryptoStreamBuffer {
		readonly SortedDictionary<long, byte[]> chunks = new SortedDictionary<long, byte[]>();
		long delivered;
		/// <summary>Stores a CRYPTO frame's data: -1 when already had, 1 when a gap is before it, 0 when it continues the stream.</summary>
		internal int Store(long offset, byte[] data) {
			if (offset + data.Length <= delivered || chunks.ContainsKey(offset) && chunks[offset].Length >= data.Length)
				return -1;
			chunks[offset] = data;
			return offset > delivered ? 1 : 0;
		}
		/// <summary>The bytes now in order that were not handed out before.</summary>
		internal byte[] TakeReady() {
			MemoryStream ready = new MemoryStream();
			while (chunks.Count > 0) {
				long offset = 0;
				foreach (long key in chunks.Keys) {
					offset = key;
					break;
				}
				if (offset > delivered)
					break;
				byte[] data = chunks[offset];
				chunks.Remove(offset);
				long skip = delivered - offset;
				if (skip < data.Length) {
					ready.Write(data, (int)skip, data.Length - (int)skip);
					delivered += data.Length - skip;
				}
			}
			return ready.ToArray();
		}
		/// <summary>Bytes handed out so far.</summary>
		internal long GetDeliveredLength() {
			return delivered;
		}
		internal void Reset() {
			chunks.Clear();
			delivered = 0;
		}
		/// <summary>Forgets the bytes held out of order.</summary>
		internal void Drop() {
			chunks.Clear();
		}
	}
}
