// QUIC v1 frames (RFC 9000 section 19) with their wire encoding, and the byte buffer packets are read from and written to.
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace App.Cryptography {
	/// <summary>
	/// Exposes the backing array of a buffer without copying it; PacketBuffer returns its own Data,
	/// so writes through the array show in the buffer.
	/// </summary>
	interface IBufferView {
		byte[] GetArray();
	}

	/// <summary>A byte array read or written from a position, with QUIC variable-length integers.</summary>
	class PacketBuffer : IBufferView {
		internal readonly byte[] Data;
		/// <summary>
		/// Position is the next byte to read or write; Limit bounds reads only, as the write
		/// methods do no bounds check of their own.
		/// </summary>
		internal int Position, Limit;
		public PacketBuffer(byte[] data) {
			Data = data;
			Limit = data.Length;
		}
		byte[] IBufferView.GetArray() {
			return Data;
		}
		/// <summary>Bytes left to read.</summary>
		internal int Remaining() {
			return Limit - Position;
		}
		/// <summary>Empties the buffer for writing.</summary>
		internal void Reset() {
			Position = 0;
			Limit = Data.Length;
		}
		/// <summary>A copy of the bytes written.</summary>
		internal byte[] ToArray() {
			return PacketUtil.SubArray(Data, 0, Position);
		}
		/// <summary>Count of the bytes written.</summary>
		internal int WrittenLength() {
			return Position;
		}
		internal int ReadByte() {
			if (Position >= Limit)
				throw new ErrorCodeException(1010, "Truncated QUIC data.");
			return Data[Position++];
		}
		/// <summary>
		/// A negative count or one past Limit raises the truncation error before anything is
		/// copied, and Position is left where it was.
		/// </summary>
		internal byte[] ReadBytes(int count) {
			if (count < 0 || count > Limit - Position)
				throw new ErrorCodeException(1010, "Truncated QUIC data.");
			byte[] bytes = PacketUtil.SubArray(Data, Position, count);
			Position += count;
			return bytes;
		}
		/// <summary>
		/// The top two bits of the first byte give the total length as 1, 2, 4 or 8 bytes, and the
		/// low six bits start the value. For example, 0x41 0x2C: first &gt;&gt; 6 is 1, so one
		/// extra byte follows, and (1 &lt;&lt; 8) | 0x2C gives 300.
		/// </summary>
		internal long ReadVarint() {
			int first = ReadByte();
			long value = first & 0x3f;
			for (int extra = (1 << (first >> 6)) - 1; extra > 0; extra--)
				value = (value << 8) | (uint)ReadByte();
			return value;
		}
		internal void WriteByte(int value) {
			Data[Position++] = (byte)value;
		}
		internal void WriteBytes(byte[] bytes) {
			Array.Copy(bytes, 0, Data, Position, bytes.Length);
			Position += bytes.Length;
		}
		/// <summary>
		/// Picks the shortest encoding, so the value must be below 2^62 to fit the 8-byte form.
		/// </summary>
		internal void WriteVarint(long value) {
			WriteVarint(value, VarintSize(value));
		}
		/// <summary>
		/// Writes big-endian and ORs the length prefix into the most significant byte only. For
		/// example, 300 with size 2 gives 0x40 | 1 = 0x41, then 0x2C. A fixed size lets a field be
		/// written before its final value is known, as the 2-byte packet length is.
		/// </summary>
		internal void WriteVarint(long value, int size) {
			int prefix = size == 1 ? 0 : size == 2 ? 0x40 : size == 4 ? 0x80 : 0xc0;
			for (int i = size - 1; i >= 0; i--)
				WriteByte((int)(value >> (8 * i)) & 0xff | (i == size - 1 ? prefix : 0));
		}
		/// <summary>
		/// The bounds 64, 16384 and 2^30 are the first values that no longer fit in 6, 14 and 30
		/// bits.
		/// </summary>
		internal static int VarintSize(long value) {
			return value < 64 ? 1 : value < 16384 ? 2 : value < 1073741824 ? 4 : 8;
		}
	}

	/// <summary>A frame; the base class itself carries the frames that are only read and skipped (NEW_TOKEN, HANDSHAKE_DONE, …).</summary>
	class QuicFrame {
		protected int type;
		/// <summary>
		/// Holds the raw bytes after the type of a frame that Parse only skips, so Write can emit
		/// it again unchanged.
		/// </summary>
		byte[] body = ConnectionBase.EmptyBytes;
		internal QuicFrame() {
		}
		QuicFrame(int type, byte[] body) {
			this.type = type;
			this.body = body;
		}
		/// <summary>Frame type.</summary>
		public int GetFrameType() {
			return type;
		}
		/// <summary>Encoded size.</summary>
		public int GetEncodedSize() {
			// Measures by encoding into a per-thread 64 KiB scratch buffer. ThreadStatic keeps
			// threads from sharing it, but each thread needs its own null check, because a field
			// initializer would run only once.
			if (scratch == null)
				scratch = new PacketBuffer(new byte[65536]);
			scratch.Reset();
			Write(scratch);
			return scratch.Position;
		}
		[ThreadStatic]
		static PacketBuffer scratch;
		internal virtual void Write(PacketBuffer output) {
			output.WriteVarint(type);
			output.WriteBytes(body);
		}
		internal virtual bool IsAckEliciting() {
			return true;
		}
		public override string ToString() {
			return GetType().Name + "(0x" + type.ToString("x") + ")";
		}

		/// <summary>
		/// Reads one frame at the buffer's position and leaves Position after it. Unknown types
		/// outside 8–15 raise an error. Types that break out of the switch return a base QuicFrame
		/// holding their skipped bytes.
		/// </summary>
		internal static QuicFrame Parse(PacketBuffer input) {
			int start = input.Position;
			int kind = (int)input.ReadVarint();
			switch (kind) {
			case 0:
				int count = 1;
				// Runs of zero bytes are merged into one PaddingFrame. The count starts at 1 for
				// the type byte already read, so three zeros give a length of 3.
				while (input.Remaining() > 0 && input.Data[input.Position] == 0) {
					input.Position++;
					count++;
				}
				return new PaddingFrame(count);
			case 1:
				return new PingFrame();
			case 2:
			case 3:
				return AckFrame.Read(input, kind);
			case 4:
				// C# evaluates arguments left to right, so the stream ID, error code and final
				// size are read in wire order.
				return new ResetStreamFrame(input.ReadVarint(), input.ReadVarint(), input.ReadVarint());
			case 5:
				StopSendingFrame stop = new StopSendingFrame();
				stop.StreamId = input.ReadVarint();
				stop.Error = input.ReadVarint();
				return stop;
			case 6:
				long offset = input.ReadVarint();
				return new CryptoFrame(offset, input.ReadBytes((int)input.ReadVarint()));
			case 7:
				// NEW_TOKEN: the length-prefixed token is skipped.
				input.ReadBytes((int)input.ReadVarint());
				break;
			case 0x10:
				return new MaxDataFrame(input.ReadVarint());
			case 0x11:
				return new MaxStreamDataFrame(input.ReadVarint(), input.ReadVarint());
			case 0x12:
			case 0x13:
				MaxStreamsFrame streams = new MaxStreamsFrame();
				streams.type = kind;
				streams.Maximum = input.ReadVarint();
				return streams;
			case 0x14:
				return new DataBlockedFrame(input.ReadVarint());
			case 0x15:
				return new StreamDataBlockedFrame(input.ReadVarint(), input.ReadVarint());
			case 0x16:
			case 0x17:
			// STREAMS_BLOCKED (0x16, 0x17) and RETIRE_CONNECTION_ID (0x19) each carry one varint,
			// which is skipped.
			case 0x19:
				input.ReadVarint();
				break;
			case 0x18:
				// The Retire Prior To field and the 16-byte stateless reset token are read and
				// dropped; only the sequence and the ID, whose length is a single byte, are kept.
				NewConnectionIdFrame newId = new NewConnectionIdFrame();
				newId.Sequence = input.ReadVarint();
				input.ReadVarint();
				newId.ConnectionId = input.ReadBytes(input.ReadByte());
				input.ReadBytes(16);
				return newId;
			case 0x1a:
			case 0x1b:
				// PATH_CHALLENGE and PATH_RESPONSE carry 8 bytes of data.
				input.ReadBytes(8);
				break;
			case 0x1c:
			case 0x1d:
				long code = input.ReadVarint();
				// Only the transport variant 0x1c carries the type of the frame that caused the
				// error.
				long frameType = kind == 0x1c ? input.ReadVarint() : 0;
				byte[] reason = input.ReadBytes((int)input.ReadVarint());
				// The reason is kept as the raw bytes received rather than passing through a
				// string.
				ConnectionCloseFrame close = new ConnectionCloseFrame(kind, code, "", frameType);
				close.Reason = reason;
				return close;
			case 0x1e:
				break;
			default:
				if (kind >= 8 && kind <= 15)
					return StreamFrame.Read(input, kind);
				throw new ErrorCodeException(1007, "Unknown frame type 0x" + kind.ToString("x") + ".");
			}
			// The body starts one byte after start, which assumes the type took a single byte.
			// That holds for the one-byte encodings of all the types handled here.
			return new QuicFrame(kind, PacketUtil.SubArray(input.Data, start + 1, input.Position - start - 1));
		}
	}

	class PaddingFrame : QuicFrame {
		readonly int length;
		public PaddingFrame(int length) {
			type = 0;
			// A length below 1 is raised to 1, so Write always emits at least the type byte.
			this.length = Math.Max(1, length);
		}
		internal override void Write(PacketBuffer output) {
			for (int i = 0; i < length; i++)
				output.WriteByte(0);
		}
		internal override bool IsAckEliciting() {
			return false;
		}
	}

	class PingFrame : QuicFrame {
		public PingFrame() {
			type = 1;
		}
	}

	/// <summary>ACK: the largest packet number, the delay, and the acknowledged ranges from the highest down.</summary>
	class AckFrame : QuicFrame {
		/// <summary>Ranges as {low, high}, highest first.</summary>
		internal readonly ArrayList Ranges = new ArrayList();
		internal long Delay;
		internal AckFrame() {
			type = 2;
		}
		internal long Largest {
			// Relies on Ranges being ordered highest first: the high end of the first range is the
			// largest acknowledged number.
			get { return ((long[])Ranges[0])[1]; }
		}
		internal bool Contains(long number) {
			foreach (long[] range in Ranges)
				if (number >= range[0] && number <= range[1])
					return true;
			return false;
		}
		/// <summary>
		/// Gap and range fields count downward from the largest number. For example, largest 10
		/// with first range 2 gives [8, 10]; then gap 1 gives high 8 − 1 − 2 = 5, and range 1 gives
		/// [4, 5], leaving 6 and 7 unacknowledged.
		/// </summary>
		internal static AckFrame Read(PacketBuffer input, int kind) {
			AckFrame ack = new AckFrame();
			ack.type = kind;
			long largest = input.ReadVarint();
			ack.Delay = input.ReadVarint();
			long count = input.ReadVarint();
			long high = largest, low = largest - input.ReadVarint();
			ack.Ranges.Add(new[] { low, high });
			for (long i = 0; i < count; i++) {
				high = low - input.ReadVarint() - 2;
				low = high - input.ReadVarint();
				ack.Ranges.Add(new[] { low, high });
			}
			// The ECN variant (type 3) has three trailing counts, which are read and discarded.
			if (kind == 3)
				for (int i = 0; i < 3; i++)
					input.ReadVarint();
			return ack;
		}
		/// <summary>
		/// Always writes type 2, without ECN counts, whatever type was read. Each gap is the
		/// inverse of Read, previousLow − high − 2; with [8, 10] then [4, 5] that is 1.
		/// </summary>
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(2);
			output.WriteVarint(Largest);
			output.WriteVarint(Delay);
			output.WriteVarint(Ranges.Count - 1);
			long[] first = (long[])Ranges[0];
			output.WriteVarint(first[1] - first[0]);
			long previousLow = first[0];
			for (int i = 1; i < Ranges.Count; i++) {
				long[] range = (long[])Ranges[i];
				output.WriteVarint(previousLow - range[1] - 2);
				output.WriteVarint(range[1] - range[0]);
				previousLow = range[0];
			}
		}
		internal override bool IsAckEliciting() {
			return false;
		}
		public override string ToString() {
			StringBuilder text = new StringBuilder("Ack(");
			foreach (long[] range in Ranges)
				text.Append(range[0]).Append('-').Append(range[1]).Append(' ');
			return text.ToString().TrimEnd() + ")";
		}
	}

	class ResetStreamFrame : QuicFrame {
		internal long StreamId, Error, FinalSize;
		public ResetStreamFrame(long streamId, long error, long finalSize) {
			type = 4;
			StreamId = streamId;
			Error = error;
			FinalSize = finalSize;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(4);
			output.WriteVarint(StreamId);
			output.WriteVarint(Error);
			output.WriteVarint(FinalSize);
		}
	}

	class StopSendingFrame : QuicFrame {
		internal long StreamId, Error;
		public StopSendingFrame() {
			type = 5;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(5);
			output.WriteVarint(StreamId);
			output.WriteVarint(Error);
		}
	}

	class CryptoFrame : QuicFrame {
		internal long Offset;
		internal byte[] Data;
		public CryptoFrame(long offset, byte[] data) {
			type = 6;
			Offset = offset;
			Data = data;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(6);
			output.WriteVarint(Offset);
			output.WriteVarint(Data.Length);
			output.WriteBytes(Data);
		}
		public override string ToString() {
			return "Crypto(offset " + Offset + ", " + Data.Length + " bytes)";
		}
	}

	/// <summary>STREAM: StreamId the stream, Offset the offset, Data the data, with the OFF and FIN bits.</summary>
	class StreamFrame : QuicFrame {
		internal long StreamId, Offset;
		internal byte[] Data;
		internal bool HasOffset, Fin;
		/// <summary>
		/// Offset 0 is encoded without the OFF bit.
		/// </summary>
		internal StreamFrame(long streamId, long offset, byte[] data, bool fin) {
			StreamId = streamId;
			Offset = offset;
			Data = data;
			HasOffset = offset > 0;
			Fin = fin;
			// The LEN bit 0x02 is always set, since Write always includes the length.
			type = 8 | (HasOffset ? 4 : 0) | 2 | (fin ? 1 : 0);
		}
		public bool IsOffsetPresent() {
			return HasOffset;
		}
		public bool IsFin() {
			return Fin;
		}
		/// <summary>The encoded size of a frame of count bytes at offset (the length always on two bytes at most).</summary>
		internal static int HeaderSize(long streamId, long offset, int count) {
			// One byte for the type, then varint sizes for the ID, the offset when non-zero, and
			// the count; this gives the overhead before the data bytes.
			return 1 + PacketBuffer.VarintSize(streamId) + (offset > 0 ? PacketBuffer.VarintSize(offset) : 0) + PacketBuffer.VarintSize(count);
		}
		internal static StreamFrame Read(PacketBuffer input, int kind) {
			long id = input.ReadVarint();
			long offset = (kind & 4) != 0 ? input.ReadVarint() : 0;
			// Without the LEN bit, the data runs to the end of the buffer, so it must be the last
			// frame of the payload.
			int length = (kind & 2) != 0 ? (int)input.ReadVarint() : input.Remaining();
			StreamFrame frame = new StreamFrame(id, offset, input.ReadBytes(length), (kind & 1) != 0);
			// Overrides what the constructor derived, so an explicit offset of 0 and the received
			// type bits are kept.
			frame.HasOffset = (kind & 4) != 0;
			frame.type = kind;
			return frame;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(type);
			output.WriteVarint(StreamId);
			if (HasOffset)
				output.WriteVarint(Offset);
			output.WriteVarint(Data.Length);
			output.WriteBytes(Data);
		}
		public override string ToString() {
			return "Stream(" + StreamId + ", offset " + Offset + ", " + Data.Length + " bytes" + (Fin ? ", fin" : "") + ")";
		}
	}

	class MaxDataFrame : QuicFrame {
		internal long Maximum;
		public MaxDataFrame(long max) {
			type = 0x10;
			Maximum = max;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(type);
			output.WriteVarint(Maximum);
		}
	}

	class MaxStreamDataFrame : QuicFrame {
		internal long StreamId, Maximum;
		public MaxStreamDataFrame(long streamId, long max) {
			type = 0x11;
			StreamId = streamId;
			Maximum = max;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(type);
			output.WriteVarint(StreamId);
			output.WriteVarint(Maximum);
		}
	}

	class MaxStreamsFrame : QuicFrame {
		internal long Maximum;
	}

	class DataBlockedFrame : QuicFrame {
		readonly long limit;
		public DataBlockedFrame(long limit) {
			type = 0x14;
			this.limit = limit;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(type);
			output.WriteVarint(limit);
		}
	}

	class StreamDataBlockedFrame : QuicFrame {
		internal long StreamId, Limit;
		public StreamDataBlockedFrame(long streamId, long limit) {
			type = 0x15;
			StreamId = streamId;
			Limit = limit;
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(type);
			output.WriteVarint(StreamId);
			output.WriteVarint(Limit);
		}
	}

	class NewConnectionIdFrame : QuicFrame {
		internal long Sequence;
		internal byte[] ConnectionId;
		public NewConnectionIdFrame() {
			type = 0x18;
		}
	}

	/// <summary>CONNECTION_CLOSE: 0x1c for transport errors (with the frame type), 0x1d for the application's.</summary>
	class ConnectionCloseFrame : QuicFrame {
		internal long ErrorCode, FrameType;
		internal byte[] Reason;
		public ConnectionCloseFrame(int kind, long code, string reason, long frameType) {
			type = kind;
			ErrorCode = code;
			// A null reason becomes an empty byte array, so Write and GetPeerCloseMessage never
			// see null.
			Reason = Encoding.UTF8.GetBytes(reason ?? "");
			FrameType = frameType;
		}
		internal string GetPeerCloseMessage() {
			return "Connection closed by the peer, error " + ErrorCode + (Reason.Length > 0 ? ": " + Encoding.UTF8.GetString(Reason) : "");
		}
		internal override void Write(PacketBuffer output) {
			output.WriteVarint(type);
			output.WriteVarint(ErrorCode);
			// The frame-type field exists only in the transport variant; 0x1d omits it.
			if (type == 0x1c)
				output.WriteVarint(FrameType);
			output.WriteVarint(Reason.Length);
			output.WriteBytes(Reason);
		}
		internal override bool IsAckEliciting() {
			return false;
		}
	}
}
