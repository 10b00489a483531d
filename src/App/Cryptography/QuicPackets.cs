// QUIC v1 packets (RFC 9000 section 17): long headers (Initial, 0-RTT, Handshake, Retry, Version Negotiation) and the
// short 1-RTT header, with packet protection and header protection (RFC 9001 section 5) from the TlsSession's keys.
using System;
using System.IO;
using System.Text;

namespace App.Cryptography {
	class QuicPacket {
		/// <summary>Length of the connection IDs this endpoint chooses, which 1-RTT packets carry without a length.</summary>
		internal const int LocalCidLength = 8;
		protected long number;
		protected readonly ObjectList frames = new ObjectList();
		internal byte[] Dcid = ConnectionBase.EmptyBytes, Scid = ConnectionBase.EmptyBytes;
		internal int Version = 1;
		/// <summary>Size of the datagram bytes of the last encoding.</summary>
		internal int EncodedSize;

		/// <summary>The header form and type bits of the next packet: 0xC0 Initial, 0xD0 0-RTT, 0xE0 Handshake, 0xF0 Retry, 0x40 1-RTT.</summary>
		internal static int PeekHeaderType(PacketBuffer input) {
			int first = input.Data[input.Position];
			return (first & 0x80) != 0 ? first & 0xf0 : first & 0xc0;
		}
		internal void SetPacketNumber(long packetNumber) {
			number = packetNumber;
		}
		internal long GetPacketNumber() {
			return number;
		}
		internal void AddFrame(QuicFrame frame) {
			frames.Add(frame);
		}
		internal ObjectList GetFrames() {
			return frames;
		}
		/// <summary>Packet number space: 0 Initial, 1 Handshake, 2 application data.</summary>
		internal virtual int GetSpace() {
			return 2;
		}
		internal int GetFrameCount() {
			return frames.Count;
		}
		internal bool IsAckEliciting() {
			foreach (QuicFrame frame in frames)
				if (frame.IsAckEliciting())
					return true;
			return false;
		}
		internal string Describe() {
			return GetType().Name + "(pn " + number + ")";
		}
		public override string ToString() {
			StringBuilder text = new StringBuilder(Describe()).Append(':');
			foreach (QuicFrame frame in frames)
				text.Append(' ').Append(frame);
			return text.ToString();
		}
		/// <summary>Long header type bits of the packets sent (0 Initial, 2 Handshake); -1 for the short header.</summary>
		protected virtual int LongType {
			get { return -1; }
		}
		protected virtual void WriteToken(PacketBuffer output) {
		}

		/// <summary>Encodes the packet at the buffer's position and protects it with the keys of its space.</summary>
		internal void Encode(PacketBuffer output, TlsSession tls) {
			PacketProtection keys = tls.Keys(GetSpace(), true);
			if (keys == null)
				throw new ErrorCodeException(1011, "No keys to protect a " + GetType().Name + ".");
			PacketBuffer payload = new PacketBuffer(new byte[output.Data.Length]);
			foreach (QuicFrame frame in frames)
				frame.Write(payload);
			int start = output.Position;
			if (LongType >= 0) {
				output.WriteByte(0xc3 | LongType << 4);
				for (int i = 3; i >= 0; i--)
					output.WriteByte(Version >> (8 * i));
				output.WriteByte(Dcid.Length);
				output.WriteBytes(Dcid);
				output.WriteByte(Scid.Length);
				output.WriteBytes(Scid);
				WriteToken(output);
				output.WriteVarint(4 + payload.Position + 16, 2);
			} else {
				output.WriteByte(0x43);
				output.WriteBytes(Dcid);
			}
			int pnOffset = output.Position;
			for (int i = 3; i >= 0; i--)
				output.WriteByte((int)(number >> (8 * i)));
			byte[] header = PacketUtil.SubArray(output.Data, start, output.Position - start);
			byte[] sealedPayload = keys.Seal(number, header, payload.ToArray());
			output.WriteBytes(sealedPayload);
			keys.ProtectHeader(output.Data, start, pnOffset, 4);
			EncodedSize = output.Position - start;
		}

		/// <summary>Reads and decrypts the next packet of a datagram.</summary>
		internal static QuicPacket Parse(PacketBuffer input, TlsSession tls) {
			int start = input.Position;
			int first = input.ReadByte();
			QuicPacket packet;
			int end;
			if ((first & 0x80) != 0) {
				int version = 0;
				for (int i = 0; i < 4; i++)
					version = version << 8 | input.ReadByte();
				byte[] dcid = input.ReadBytes(input.ReadByte()), scid = input.ReadBytes(input.ReadByte());
				if (version == 0) {
					input.Position = input.Limit;
					packet = new VersionNegotiationPacket();
				} else if ((first & 0x30) == 0x30) {
					RetryPacket retry = new RetryPacket();
					retry.Token = input.ReadBytes(input.Remaining() - 16);
					retry.Tag = input.ReadBytes(16);
					retry.Pseudo = PacketUtil.SubArray(input.Data, start, input.Position - 16 - start);
					packet = retry;
				} else {
					switch ((first >> 4) & 3) {
					case 0:
						packet = new InitialPacket();
						((InitialPacket)packet).SetToken(input.ReadBytes((int)input.ReadVarint()));
						break;
					case 1:
						packet = new ZeroRttPacket();
						break;
					default:
						packet = new HandshakePacket();
						break;
					}
					end = (int)input.ReadVarint();
					end += input.Position;
					if (end > input.Limit)
						throw new ErrorCodeException(1010, "Truncated QUIC packet.");
					packet.Unprotect(input, tls, start, end);
				}
				packet.Version = version;
				packet.Dcid = dcid;
				packet.Scid = scid;
				return packet;
			}
			packet = new OneRttPacket();
			packet.Dcid = input.ReadBytes(LocalCidLength);
			packet.Unprotect(input, tls, start, input.Limit);
			return packet;
		}

		void Unprotect(PacketBuffer input, TlsSession tls, int start, int end) {
			PacketProtection keys = tls.Keys(GetSpace(), false);
			if (keys == null)
				throw new ErrorCodeException(1011, "No keys to read a " + GetType().Name + ".");
			int pnOffset = input.Position;
			byte[] data = input.Data;
			int pnLength = keys.ProtectHeader(data, start, pnOffset, -1);
			long truncated = 0;
			for (int i = 0; i < pnLength; i++)
				truncated = truncated << 8 | data[pnOffset + i];
			number = keys.ExpandPacketNumber(truncated, pnLength);
			byte[] header = PacketUtil.SubArray(data, start, pnOffset + pnLength - start);
			byte[] plain = keys.Open(number, header, PacketUtil.SubArray(data, pnOffset + pnLength, end - pnOffset - pnLength));
			keys.Received(number);
			PacketBuffer payload = new PacketBuffer(plain);
			while (payload.Remaining() > 0)
				frames.Add(QuicFrame.Parse(payload));
			input.Position = end;
		}
	}

	/// <summary>The long-header packets this endpoint sends, with their version and both connection IDs.</summary>
	class LongHeaderPacket : QuicPacket {
		internal void SetVersion(int version) {
			Version = version;
		}
		/// <summary>Sets the source connection ID.</summary>
		internal void SetSourceId(byte[] scid) {
			Scid = scid;
		}
		/// <summary>Sets the destination connection ID.</summary>
		internal void SetDestinationId(byte[] dcid) {
			Dcid = dcid;
		}
	}

	class InitialPacket : LongHeaderPacket {
		byte[] token = ConnectionBase.EmptyBytes;
		internal override int GetSpace() {
			return 0;
		}
		protected override int LongType {
			get { return 0; }
		}
		internal void SetToken(byte[] addressToken) {
			token = addressToken ?? ConnectionBase.EmptyBytes;
		}
		/// <summary>The sender's connection ID.</summary>
		internal byte[] GetSourceId() {
			return Scid;
		}
		/// <summary>The destination connection ID, from which the Initial keys come.</summary>
		internal byte[] GetDestinationId() {
			return Dcid;
		}
		protected override void WriteToken(PacketBuffer output) {
			output.WriteVarint(token.Length);
			output.WriteBytes(token);
		}
	}

	class HandshakePacket : LongHeaderPacket {
		internal override int GetSpace() {
			return 1;
		}
		protected override int LongType {
			get { return 2; }
		}
	}

	class ZeroRttPacket : QuicPacket {
	}

	class OneRttPacket : QuicPacket {
		/// <summary>Sets the destination connection ID.</summary>
		internal void SetDestinationId(byte[] dcid) {
			Dcid = dcid;
		}
	}

	class VersionNegotiationPacket : QuicPacket {
	}

	/// <summary>Retry: the new connection ID, the token to repeat, and the integrity tag over the pseudo-packet.</summary>
	class RetryPacket : QuicPacket {
		internal byte[] Token, Tag, Pseudo;
		internal byte[] GetSourceId() {
			return Scid;
		}
		/// <summary>The packet without its tag, which the integrity tag covers after the original destination ID.</summary>
		internal byte[] GetPseudoPacket() {
			return Pseudo;
		}
		internal byte[] GetTag() {
			return Tag;
		}
		internal byte[] GetToken() {
			return Token;
		}
	}
}
