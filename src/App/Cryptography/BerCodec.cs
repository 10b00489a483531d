/*
 * Decodes and encodes BER values held in byte arrays, with single-byte tags and definite or
 * indefinite lengths. A reader instance walks a buffer: each read starts with ReadIdentifier,
 * which loads the tag, length and position state that later steps use. A writer instance appends
 * to its own output buffer, where BeginTagged/EndTagged pairs and BuildEncoding add headers around
 * what was written. Constructed values are read in one of three ways: in place through
 * BeginConstructed and EndConstructed, which share one buffer and hand the position back to the
 * parent; by copying their content into a new codec; or as a tree built by DecodeChildren. Static
 * checks report whether a byte array holds one complete value. EncodedValue carries a finished
 * encoding and its indefinite-length overhead between writers, and ObjectList is an ArrayList with
 * helper methods, used for child lists and pending header offsets.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.CompilerServices;


namespace App.Cryptography
{
	/// <summary>
	/// Read state (Buffer, Position, Length and the last header) and write state (output, tag,
	/// pending header offsets) sit side by side. The reading constructors leave output null, so the
	/// write methods need an instance from the parameterless constructor or from Reset.
	/// </summary>
	internal sealed class BerCodec
	{
		/// <summary>
		/// Bytes being read. Length, not Buffer.Length, bounds ReadByte and PeekByte, so a child
		/// codec can share its parent's array with a smaller limit.
		/// </summary>
		protected internal byte[] Buffer = ConnectionBase.EmptyBytes;
		protected internal int Position = 0;
		/// <summary>
		/// Position and count reached by the last SkipValues call, so a later call with a larger
		/// index continues from there instead of rescanning.
		/// </summary>
		private int skipPosition = 0;
		private int skipCount = 0;
		protected internal int Length = 0;
		/// <summary>
		/// Tag byte of the most recent header read by ReadIdentifier; ContentLength and
		/// IsIndefinite describe the same header.
		/// </summary>
		protected internal int Identifier = 0;
		protected internal int ContentLength = 0;
		protected internal bool IsIndefinite = false;
		/// <summary>
		/// Copied from the parent's IsIndefinite at construction. For a child from BeginConstructed
		/// it is true when the value being read inside uses indefinite length, so CanReadNext stops
		/// at end-of-contents rather than at Length.
		/// </summary>
		protected internal bool ParentIndefinite = false;
		protected internal bool IsEndOfContents = false;
		/// <summary>
		/// For readers built from a value, this is that value's identifier. For writers it is the
		/// header that BuildEncoding and WriteChild put around the output; 0 means no header.
		/// </summary>
		private int tag = 0;
		private ByteOutputBuffer output = null;
		protected internal BerCodec Parent = null;
		// if true, the length of a constructed value is written in definite form
		internal bool PreferDefiniteLength = true;
		// number of header bytes in a raw encoding written before the length was known
		internal int ExtraLength = 0;
		// offsets of the tagged headers whose length is not written yet
		private ObjectList lengthOffsets = new ObjectList();
		/// <summary>
		/// Set by DecodeChildren for constructed values only; while it is null, GetChildCount
		/// reports 0.
		/// </summary>
		private ObjectList children = null;

		/// <summary>
		/// Child reader over the shared buffer; BeginConstructed then sets its start and end.
		/// </summary>
		internal BerCodec(byte[] buffer, int tag, BerCodec parent)
		{
			Buffer = buffer;
			this.tag = tag;
			ParentIndefinite = parent.IsIndefinite;
			Length = buffer.Length;
			Parent = parent;
		}

		internal BerCodec(byte[] buffer, int tag)
		{
			Buffer = buffer;
			this.tag = tag;
			Length = buffer.Length;
		}

		/// <summary>
		/// Reader over a whole encoding with no tag, as DecodeChildren builds for each child.
		/// </summary>
		internal BerCodec(byte[] buffer)
		{
			Buffer = buffer;
			Length = buffer.Length;
		}

		/// <summary>
		/// Readies the instance for writing with a fresh output buffer and clears the read state,
		/// the skip state and any pending header offsets. IsIndefinite, PreferDefiniteLength,
		/// ExtraLength and children are left unchanged.
		/// </summary>
		internal void Reset()
		{
			output = new ByteOutputBuffer();
			Buffer = ConnectionBase.EmptyBytes;
			tag = 0;
			Parent = null;
			Position = 0;
			skipPosition = 0;
			skipCount = 0;
			Length = 0;
			Identifier = 0;
			ContentLength = 0;
			lengthOffsets.Clear();
		}

		internal int GetTag()
		{
			return tag;
		}

		internal int GetIdentifier()
		{
			return Identifier;
		}

		internal byte[] GetBuffer()
		{
			return Buffer;
		}

		internal bool IsExhausted()
		{
			return !CanReadNext();
		}

		/// <summary>
		/// Peeks at the next header, then restores Position, ContentLength and Identifier;
		/// IsIndefinite and IsEndOfContents keep the peeked header's values. Inside an indefinite
		/// value, any header other than end-of-contents counts as readable; otherwise the content
		/// must end within Buffer.Length. Running out of bytes (error 447) gives false, and other
		/// decoding errors propagate.
		/// </summary>
		protected internal bool CanReadNext()
		{
			int savedPosition = Position;
			int savedLength = ContentLength;
			int savedIdentifier = Identifier;
			bool result;

			try
			{
				if(Position < Length)
				{
					ReadIdentifier();

					if(IsEndOfContents)
					{
						result = false;
					}
					else if(ParentIndefinite)
					{
						result = true;
					}
					else
					{
						result = Position + ContentLength - 1 < Buffer.Length;
					}
				}
				else
				{
					result = false;
				}
			}
			catch(ErrorCodeException ex)
			{
				if(ex.GetErrorCode() == 447)
				{
					// no more data
					result = false;
				}
				else
				{
					throw ex;
				}
			}

			Position = savedPosition;
			ContentLength = savedLength;
			Identifier = savedIdentifier;
			return result;
		}

		// drops the data already read
		internal void Compact()
		{
			// Example: Length 10 and Position 4 leave a 6-byte buffer holding the old bytes 4 to
			// 9. skipPosition is not moved here; ReadSlice resets it afterwards.
			Length -= Position;
			byte[] old = Buffer;
			Buffer = new byte[Length];
			SystemClock.CopyArray(old, Position, Buffer, 0, Length);
			Position = 0;
		}

		/// <summary>
		/// Replaces the buffer with the content of the next value, dropping its header and
		/// everything after it, so later reads start inside that value.
		/// </summary>
		internal void TrimToContent()
		{
			ReadIdentifier();

			if(Position + ContentLength > Buffer.Length)
			{
				throw new ErrorCodeException(447, "No more data.");
			}

			byte[] content = new byte[ContentLength];
			SystemClock.CopyArray(Buffer, Position, content, 0, ContentLength);

			Buffer = content;
			Length = ContentLength;

			Position = skipPosition = skipCount = 0;
		}

		/// <summary>
		/// Masks each value to its unsigned 32-bit form, so {1, -1} prints as 1.4294967295; an
		/// empty array gives an empty string.
		/// </summary>
		internal static string FormatDotted(int[] values)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			int count = values.Length;
			int index = 0;
			while(index < count)
			{
				// print unsigned
				builder.Append(0xFFFFFFFFL & values[index]);
				if(index < count - 1)
				{
					builder.Append('.');
				}
				index++;
			}
			return builder.ToString();
		}

		/// <summary>
		/// Cuts the next complete value, header included, off the front of the buffer and returns
		/// it, or returns null when no value can be read. Copying starts at index 0, and Compact
		/// moves the remaining bytes there for the next call. Example: buffer 02 01 05 04 00
		/// returns 02 01 05 and leaves 04 00.
		/// </summary>
		internal byte[] ReadSlice()
		{
			byte[] slice;
			if(CanReadNext())
			{
				SkipValues(1);
				slice = new byte[skipPosition];
				SystemClock.CopyArray(Buffer, 0, slice, 0, slice.Length);
				Compact();
				skipPosition = Position;
				skipCount = 0;
				// force a new header read
				Identifier = 0;
				ContentLength = 0;
				tag = 0;
				return slice;
			}

			return null;
		}

		/// <summary>
		/// Copies the content of the next value (indefinite-length pieces joined) into a new reader
		/// tagged with that value's identifier; this reader moves past the value.
		/// </summary>
		internal BerCodec ReadNestedReader()
		{
			return new BerCodec(ReadValueBytes(), Identifier);
		}

		internal BerCodec ReadNestedAt(int index)
		{
			return new BerCodec(ReadBytesAt(index), Identifier);
		}

		/// <summary>
		/// The index is counted from offset 0 through SkipValues.
		/// </summary>
		internal int SkipAndReadInt(int index)
		{
			SkipValues(index);
			return ReadInteger();
		}

		/// <summary>
		/// Reads two's complement content into an int. Content longer than 4 bytes is accepted only
		/// when the extra leading bytes are zero; the last 4 are then kept. The high bit of the
		/// first kept byte seeds the value with all ones so short negatives sign-extend: 02 01 FF
		/// gives -1, 02 01 80 gives -128, 02 02 00 80 gives 128.
		/// </summary>
		internal int ReadInteger()
		{
			ReadIdentifier();

			int byteCount = ContentLength;
			if(byteCount > 4)
			{
				// values wider than an int are only accepted with leading zero bytes
				for(int i = 0; i < ContentLength - 4; i++)
				{
					if(ReadByte() != 0)
					{
						throw new ErrorCodeException(446, "Error decoding.");
					}
				}
				byteCount = 4;
			}

			int value = (PeekByte() & 0x80) != 0 ? -1 : 0;
			for(int i = 0; i < byteCount; i++)
			{
				value = (value << 8) | ReadByte();
			}
			return value;
		}

		/// <summary>
		/// Index 0 is the first value in the buffer; a position reached by earlier sequential reads
		/// is discarded.
		/// </summary>
		internal byte[] ReadBytesAt(int index)
		{
			SkipValues(index);
			return ReadValueBytes();
		}

		/// <summary>
		/// The child shares this buffer and starts at the content. For a definite length it stops
		/// at the content's end; for an indefinite length it keeps the full buffer length and
		/// relies on the end-of-contents octets instead. This reader's Position stays at the
		/// content start until the child's EndConstructed copies the child's position back, so the
		/// two calls must pair up.
		/// </summary>
		protected internal BerCodec BeginConstructed()
		{
			ReadIdentifier();
			BerCodec child = new BerCodec(Buffer, Identifier, this);
			child.Position = Position;
			if(!IsIndefinite)
			{
				child.Length = Position + ContentLength;
			}
			return child;
		}

		/// <summary>
		/// Fails with error 446 if any value is left unread in the child.
		/// </summary>
		protected internal void EndConstructed()
		{
			if(!IsExhausted())
			{
				throw new ErrorCodeException(446, "Error decoding.");
			}

			// For an indefinite value, the parent resumes after the two end-of-contents bytes that
			// IsExhausted only peeked at.
			if(ParentIndefinite)
			{
				// skip the end-of-contents octets
				Position += 2;
			}

			if(Parent != null)
			{
				Parent.Position = Position;
			}
		}

		/// <summary>
		/// Returns the content of the next value and moves past it. Definite content is copied
		/// directly, with error 447 if it runs past the buffer. Indefinite length is allowed only
		/// on constructed tags (bit 0x20), and the inner contents are joined recursively, so 24 80
		/// 04 01 AA 04 01 BB 00 00 yields AA BB.
		/// </summary>
		internal byte[] ReadValueBytes()
		{
			ReadIdentifier();
			byte[] result;
			if(!IsIndefinite)
			{
				if(Position + ContentLength > Buffer.Length)
				{
					throw new ErrorCodeException(447, "No more data.");
				}

				result = new byte[ContentLength];
				SystemClock.CopyArray(Buffer, Position, result, 0, ContentLength);
				Position += ContentLength;
			}
			else
			{
				if((Identifier & 0x20) == 0)
				{
					throw new ErrorCodeException(446, "Error decoding.");
				}

				// Recursion depth follows the nesting of the input, so low stack space is reported
				// as a decoding error.
				if(!HasStackRoom())
				{
					throw new ErrorCodeException(446, "Error decoding.");
				}

				// indefinite length: gather the contained values into one block
				Position -= 2;
				BerCodec constructed = BeginConstructed();
				GrowableByteBuffer collected = new GrowableByteBuffer();

				while(!constructed.IsExhausted())
				{
					collected.AppendBytes(constructed.ReadValueBytes());
				}

				constructed.EndConstructed();

				result = collected.ToArray();
			}

			return result;
		}

		// removes the leading unused-bits octet
		internal byte[] ReadBitStringBytes()
		{
			// A value holding only the count byte, as in 03 01 00, gives an empty array.
			byte[] value = ReadValueBytes();

			if(ContentLength == 0 || value.Length == 0 || value[0] > 7)
			{
				throw new ErrorCodeException(446, "Error decoding.");
			}

			if(value.Length == 1)
			{
				return ConnectionBase.EmptyBytes;
			}

			byte[] result = new byte[value.Length - 1];
			SystemClock.CopyArray(value, 1, result, 0, result.Length);
			return result;
		}

		internal int[] ReadOidAt(int index)
		{
			SkipValues(index);
			int[] result = ReadOid();
			return result;
		}

		internal string ReadOidString()
		{
			return FormatDotted(ReadOid());
		}

		/// <summary>
		/// Decodes base-128 subidentifiers, each ending at a byte without the 0x80 bit, into slots
		/// from index 1, then splits the first one by 40 into two arcs. Example: 06 03 2A 86 48
		/// gives 42 and 840 (6 * 128 + 72), and 42 becomes 1 and 2, so the result is {1, 2, 840}.
		/// Empty content gives {0}.
		/// </summary>
		internal int[] ReadOid()
		{
			int value;
			int count = 1;
			int[] values = new int[255];

			ReadIdentifier();
			int remaining, octet;

			if(ContentLength == 0)
			{
				return new int[1];
			}

			remaining = ContentLength;
			while(remaining > 0)
			{
				value = 0;

				do
				{
					if(remaining <= 0)
					{
						throw new ErrorCodeException(446, "Error decoding.");
					}
					octet = ReadByte();
					// Rejects another 7-bit shift once any of the top 7 bits is set, since the
					// shift would push them out of the 32-bit value.
					if((value & 0xFE000000L) != 0)
					{
						throw new ErrorCodeException(446, "Error decoding: subidentifier too long.");
					}
					value = (value << 7) + (octet & ~0x80);
					remaining--;
				}
				while((octet & 0x80) != 0);	// 0x80 is the "more bytes" flag

				// At most 254 subidentifiers fit, because slot 0 is kept for the first arc.
				if(count == 255)
				{
					throw new ErrorCodeException(446, "Error decoding: MaxObjID value (" + 255 + ") has been reached.");
				}
				values[count++] = value;
			}

			int[] result = new int[count];
			SystemClock.CopyArray(values, 0, result, 0, count);
			value = result[1];
			result[0] = value / 40;
			result[1] = value % 40;
			return result;
		}

		internal string ReadOidDotted(int index)
		{
			return FormatDotted(this.ReadOidAt(index));
		}

		/// <summary>
		/// Only single-byte tags are handled; the marker 0x1F in the low five bits fails with error
		/// 305.
		/// </summary>
		internal void ReadIdentifier()
		{
			Identifier = ReadByte();

			if((Identifier & 0x1F) == 0x1F)
			{
				throw new ErrorCodeException(305, "Unsupported version.");
			}

			ReadLength();
		}

		/// <summary>
		/// Short form is one byte below 0x80. Long form is 0x8n followed by n big-endian bytes,
		/// with n at most 4, so 82 01 2C gives 300. A lone 0x80 means indefinite and leaves
		/// ContentLength unchanged.
		/// </summary>
		internal void ReadLength()
		{
			int lengthByte = ReadByte();
			// Both the tag and the length byte may have only bit 0x20 set, which covers 00 00.
			IsEndOfContents = ((Identifier & ~0x20) == 0) && ((lengthByte & ~0x20) == 0);
			if(IsEndOfContents)
			{
				return;
			}

			if((lengthByte & 0x80) > 0) // long form
			{
				lengthByte = (byte) (lengthByte & ~0x80);
				IsIndefinite = lengthByte == 0;
				if(IsIndefinite)
				{
					// indefinite length, ends with end-of-contents octets (00 00)
					return;
				}
				if(lengthByte > 4) // lengths must fit in an int
				{
					throw new ErrorCodeException(446, "Error decoding.");
				}
				ContentLength = 0;
				for(int i = 0; i < lengthByte; i++)
				{
					ContentLength = (ContentLength << 8) | ReadByte();
				}
			}
			else
			{
				IsIndefinite = false;
				ContentLength = lengthByte;
			}

			// Four length bytes with the top bit set come out negative and are rejected.
			if(ContentLength < 0)
			{
				throw new ErrorCodeException(446, "Error decoding.");
			}
		}

		protected internal int PeekByte()
		{
			int result;
			if(Position < Length)
			{
				result = Buffer[Position] & 0xFF;
			}
			else
			{
				throw new ErrorCodeException(447, "No more data.");
			}
			return result;
		}

		/// <summary>
		/// Error 447 at Length is what CanReadNext treats as the normal end of data.
		/// </summary>
		internal int ReadByte()
		{
			int result;
			if(Position < Length)
			{
				result = Buffer[Position++] & 0xFF;
			}
			else
			{
				throw new ErrorCodeException(447, "No more data.");
			}
			return result;
		}

		/// <summary>
		/// Moves Position to the start of the value at index count, counted from offset 0. It
		/// resumes from the cached point when count is not below skipCount, and restarts otherwise.
		/// So SkipValues(2) followed by SkipValues(3) walks one more value, while a later
		/// SkipValues(1) rescans from the start. Each step skips a header plus ContentLength bytes.
		/// </summary>
		internal void SkipValues(int count)
		{
			if(count < skipCount)
			{
				skipCount = skipPosition = 0;
			}

			Position = skipPosition;
			while(skipCount < count)
			{
				ReadIdentifier();
				Position += ContentLength;
				skipCount++;
			}

			skipPosition = Position;
		}

		internal BerCodec()
		{
			output = new ByteOutputBuffer();
		}

		/// <summary>
		/// Takes every run of decimal digits as one arc, whatever separates them, so 1.2.840 and 1
		/// 2 840 both give {1, 2, 840}. Each run is parsed as a long and cast to int, so 4294967295
		/// becomes -1, which FormatDotted prints back unchanged. Text without digits gives an empty
		/// array.
		/// </summary>
		internal static int[] ParseOid(string text)
		{
			int[] values = new int[255];
			int count = 0;
			int start = 0;
			int end = 0;
			int length = text.Length;

			while(end < length)
			{
				start = end;
				while(start < length && !char.IsDigit(text[start]))
				{
					start++;
				}
				end = start;
				while(end < length && char.IsDigit(text[end]))
				{
					end++;
				}
				if(start != end)
				{
					values[count++] = (int) long.Parse(PacketUtil.SubstringRange(text, start, end));
				}
			}
			int[] result = new int[count];
			SystemClock.CopyArray(values, 0, result, 0, count);
			return result;
		}

		internal void SetTagNumber(int value)
		{
			tag = value;
		}

		// writes an already encoded value
		internal void WriteRawEncoding(EncodedValue value)
		{
			if(value.LengthOverhead > 0)
			{
				ExtraLength = value.LengthOverhead + (int)(output.GetLength());
			}

			try
			{
				output.Write(value.Content);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		internal void WriteRaw(byte[] data)
		{
			try
			{
				output.Write(data);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		internal void WriteOctets(byte[] data)
		{
			WriteTaggedBytes(data, 4);
		}

		internal void WriteIntegerValue(int value)
		{
			WriteIntegerContent(value, 2);
		}

		/// <summary>
		/// Wraps the integer in an outer header: tag 0xA0 and value 5 give A0 03 02 01 05.
		/// </summary>
		internal void WriteIntegerWithTag(int tagValue, int value)
		{
			BeginTagged(tagValue);
			WriteIntegerValue(value);
			EndTagged();
		}

		internal void WriteBooleanContent(bool value, int tagValue)
		{
			try
			{
				WriteHeader(output, tagValue, 1);
				output.WriteByte(value ? 0xFF : 0x00);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		internal void WriteBoolean(bool value)
		{
			WriteBooleanContent(value, 1);
		}

		internal void WriteBooleanWithTag(int tagValue, bool value)
		{
			BeginTagged(tagValue);
			WriteBoolean(value);
			EndTagged();
		}

		internal void WriteNull()
		{
			WriteTag(5);
		}

		internal void WriteOidWithTag(string oid, int tagValue)
		{
			WriteOidContent(ParseOid(oid), tagValue);
		}

		internal void WriteOid(string oid)
		{
			WriteOidContent(ParseOid(oid), 6);
		}

		/// <summary>
		/// Tag 0x30 makes BuildEncoding wrap the whole output as a SEQUENCE.
		/// </summary>
		internal void SetSequenceTag()
		{
			tag = 0x30;
		}

		/// <summary>
		/// Writes the shortest two's complement form, 1 to 4 bytes. A leading byte is dropped while
		/// the top nine bits are all 0 or all 1, since the next byte then carries the sign. So 127
		/// gives 02 01 7F, 128 gives 02 02 00 80, -1 gives 02 01 FF, and -129 gives 02 02 FF 7F.
		/// </summary>
		internal void WriteIntegerContent(int value, int tagValue)
		{
			// drop leading bytes that only repeat the sign
			long mask = 0xFF800000L;
			int count = 4;
			while((((value & mask) == 0) || ((value & mask) == mask)) && count > 1)
			{
				count--;
				value <<= 8;
			}

			try
			{
				WriteHeader(output, tagValue, count);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}

			// Bytes are taken from the top of the shifted value, most significant first.
			while(count > 0)
			{
				output.WriteByte((int) ((byte) ((value >> 24) & 0xFF)));
				value <<= 8;
				count--;
			}
		}

		/// <summary>
		/// Null data fails with error 445; an empty array writes just the tag and a zero length.
		/// </summary>
		internal void WriteTaggedBytes(byte[] data, int tagValue)
		{
			if(data == null)
			{
				throw new ErrorCodeException(445, "Error encoding.");
			}

			try
			{
				WriteHeader(output, tagValue, data.Length);
				output.Write(data);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		/// <summary>
		/// Tag 2 is used and no unused-bits byte is added.
		/// </summary>
		internal void WriteBitString(byte[] data)
		{
			WriteBitStringContent(data, 2);
		}

		// prefixes a zero byte when the first byte has its high bit set
		internal void WriteBitStringContent(byte[] data, int tagValue)
		{
			if(data == null)
			{
				throw new ErrorCodeException(445, "Error encoding.");
			}

			// The zero byte is added only when there are at least two bytes: 80 01 becomes 00 80
			// 01, while a lone 80 is written unchanged.
			bool padded = data.Length > 1 && ((data[0] & 0xFF) >= 128);
			try
			{
				WriteHeader(output, tagValue, data.Length + (padded ? 1 : 0));
				if(padded)
				{
					output.WriteByte(0);
				}
				output.Write(data);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		/// <summary>
		/// Prefixes an unused-bits count of 0, so AB CD is written as the tag, 03, 00 AB CD; null
		/// or empty data fails with error 445.
		/// </summary>
		internal void WriteBitStringPadded(byte[] data, int tagValue)
		{
			if(data == null || data.Length == 0)
			{
				throw new ErrorCodeException(445, "Error encoding.");
			}

			byte[] padded = new byte[data.Length + 1];
			padded[0] = 0;
			SystemClock.CopyArray(data, 0, padded, 1, data.Length);
			WriteTaggedBytes(padded, tagValue);
		}

		// the first byte is the number of unused bits
		internal void WriteBitStringRaw(byte[] data, int tagValue)
		{
			if(data == null || data.Length == 0 || data[0] > 7)
			{
				throw new ErrorCodeException(445, "Error encoding.");
			}

			WriteTaggedBytes(data, tagValue);
		}

		/// <summary>
		/// Writes a header with zero length, as WriteNull does with tag 5 (05 00).
		/// </summary>
		internal void WriteTag(int tagValue)
		{
			try
			{
				WriteHeader(output, tagValue, 0);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		/// <summary>
		/// Encodes the arcs before writing the header, because the header needs the content length.
		/// The first two arcs share one byte as first * 40 + second, and fewer than two arcs give a
		/// single 00 byte. Later arcs are read as unsigned and written base 128, highest group
		/// first, with 0x80 on every byte but the last: 840 becomes 86 48, so 1.2.840 encodes as 06
		/// 03 2A 86 48.
		/// </summary>
		private void WriteOidContent(int[] values, int tagValue)
		{
			int count = values.Length;
			int index = 0;
			ByteOutputBuffer encoded = new ByteOutputBuffer();
			if(count < 2)
			{
				encoded.WriteByte(0);
				index++;
			}
			else
			{
				encoded.WriteByte(values[0] * 40 + values[1]);
				index += 2;
			}

			while(index < count)
			{
				uint subId = (uint) values[index++];
				if(subId < 127u)
				{
					encoded.WriteByte((long)subId);
				}
				else
				{
					// find the highest 7-bit group that holds set bits
					uint mask = 0x7Fu;
					int shift = 0;
					uint probe = 0x7Fu;
					int probeShift = 0;
					// The probe rises 7 bits at a time from 0x7F. The fifth probe keeps only bits
					// 28 to 31 of the uint, and the next shift clears it, which ends the loop.
					while(probe != 0u)
					{
						if((subId & probe) != 0u)
						{
							mask = probe;
							shift = probeShift;
						}
						probe <<= 7;
						probeShift += 7;
					}

					while(mask != 0x7Fu)
					{
						// The top group's mask has only 4 bits, so shifting it down gives
						// 0x1E00000, which would miss bits 25 to 27; it is widened to the full
						// group, bits 21 to 27.
						if(mask == 0x1E00000u)
						{
							mask = 0xFE00000u;
						}
						encoded.WriteByte((long)((subId & mask) >> shift | 0x80u));
						mask >>= 7;
						shift -= 7;
					}
					encoded.WriteByte((long)(subId & mask));
				}
			}

			byte[] content = encoded.ToArray();
			try
			{
				WriteHeader(output, tagValue, content.Length);
				output.Write(content);
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		/// <summary>
		/// When the child has a nonzero tag, its output gets a definite-length header regardless of
		/// its PreferDefiniteLength and ExtraLength; otherwise its bytes are copied as they are.
		/// </summary>
		internal void WriteChild(BerCodec child)
		{
			try
			{
				if(child.tag != 0)
				{
					WriteHeader(output, child.tag, (int)child.output.GetLength());
				}
				output.Write(child.output.ToArray());
			}
			catch(IOException ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		private static void WriteHeader(ByteOutputBuffer target, int tagValue, int length)
		{
			target.WriteByte(tagValue);
			WriteLengthBytes(target, length);
		}

		// tag followed by the indefinite length marker
		private static void WriteIndefiniteHeader(ByteOutputBuffer target, int tagValue)
		{
			target.WriteByte(tagValue);
			target.WriteByte(128);
		}

		/// <summary>
		/// Long form is 0x80 plus the count of significant bytes, then those bytes big-endian: 200
		/// gives 81 C8 and 300 gives 82 01 2C.
		/// </summary>
		private static void WriteLengthBytes(ByteOutputBuffer target, int length)
		{
			if(length < 0x80)
			{
				target.WriteByte(length);
			}
			else
			{
				int byteCount = 0;
				for(int i = 0; i < 4; i++)
				{
					if((length >> (8 * i)) != 0)
					{
						byteCount = i + 1;
					}
				}
				target.WriteByte(byteCount | 0x80);
				for(int i = byteCount; i > 0; i--)
				{
					target.WriteByte((long)((length >> (8 * i - 8)) & 0xFF));
				}
			}
		}

		/// <summary>
		/// False makes BuildEncoding frame this writer's tag with indefinite length.
		/// </summary>
		internal void SetPreferDefiniteLength(bool value)
		{
			PreferDefiniteLength = value;
		}

		internal byte[] GetEncoded()
		{
			EncodedValue encoded = BuildEncoding();
			return encoded.Content;
		}

		/// <summary>
		/// Returns the final bytes and how much of them is indefinite-length framing. With a tag,
		/// the output gets a definite header unless ExtraLength is set or definite lengths are off;
		/// in that case it gets the tag, 0x80, the output and 00 00. Tag 0x30 around 02 01 05 gives
		/// 30 03 02 01 05, or 30 80 02 01 05 00 00. Without a tag, the output is returned as is
		/// with ExtraLength passed through.
		/// </summary>
		internal EncodedValue BuildEncoding()
		{
			EncodedValue result = new EncodedValue();
			if(tag != 0)
			{
				ByteOutputBuffer encoded = new ByteOutputBuffer();

				try
				{
					if(ExtraLength > 0 || !PreferDefiniteLength)
					{
						WriteIndefiniteHeader(encoded, tag);
						// the length marker and the end-of-contents octets add 2 bytes
						result.LengthOverhead = ExtraLength + 2;
					}
					else
					{
						WriteHeader(encoded, tag, (int)output.GetLength());
					}

					encoded.Write(output.ToArray());
					if(result.LengthOverhead != 0)
					{
						// end of contents
						encoded.Write(new byte[2]);
					}

					result.Content = encoded.ToArray();
				}
				catch(IOException ex)
				{
					throw new ErrorCodeException(ex);
				}
			}
			else
			{
				result.Content = output.ToArray();
				result.LengthOverhead = ExtraLength;
			}
			return result;
		}

		public static bool IsValid(byte[] data)
		{
			return CheckEncoding(data, false);
		}

		// checks that the buffer starts with one complete encoded value
		public static bool CheckEncoding(byte[] data, bool allowTrailing)
		{
			int start = 0;
			int end = data.Length;
			// One-element arrays act as output parameters of TryParseElement.
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] headerStart = new int[1];
			int[] totalEnd = new int[1];
			if (!TryParseElement(data, start, end, tag, contentStart, contentEnd, headerStart, totalEnd))
				return false;
			else if (allowTrailing)
				return ((headerStart[0] == start) && (totalEnd[0] <= end));
			else
				return ((headerStart[0] == start) && (totalEnd[0] == end));
		}

		/// <summary>
		/// Parses one element within start and end and reports where its header, content and whole
		/// encoding lie. A tag and length of 00 00 form a 2-byte end-of-contents element.
		/// Indefinite constructed values are walked child by child, recursively, up to an
		/// end-of-contents child. Indefinite primitive content ends at the first two bytes that are
		/// each 00 or 20.
		/// </summary>
		private static bool TryParseElement(byte[] data, int start, int end, int[] tag, int[] contentStart, int[] contentEnd, int[] headerStart, int[] totalEnd)
		{
			int pos = start;
			int length = 0;
			bool indefinite = false;
			headerStart[0] = pos;
			// At least the tag and the length byte must fit before end.
			if (pos < 0 || end > data.Length || pos + 2 > end)
			{
				return false;
			}
			tag[0] = data[pos++] & 255;
			int lengthByte = data[pos++] & 255;
			if (tag[0] == 0 && lengthByte == 0) // end of contents
			{
				contentStart[0] = pos;
				contentEnd[0] = pos;
				totalEnd[0] = pos;
				return true;
			}
			else if ((lengthByte & 128) > 0)
			{
				lengthByte &= ~128;
				if (lengthByte > 4)
				{
					return false;
				}
				if (lengthByte == 0)
				{
					indefinite = true;
				}
				else
				{
					if (pos + lengthByte > end)
					{
						return false;
					}
					for (int i = 0; i < lengthByte; i++)
					{
						length = (length << 8) | data[pos++] & 255;
					}
				}
			}
			else
			{
				length = lengthByte;
			}
			if (length < 0)
			{
				return false;
			}
			contentStart[0] = pos;
			if (indefinite)
			{
				if ((tag[0] & 32) == 32) // constructed: walk the contained values up to end of contents
				{
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childHeaderStart = new int[1];
					int[] childTotalEnd = new int[1];
					int childPos = pos;
					if (!HasStackRoom())
					{
						return false;
					}
					while (childPos < end && TryParseElement(data, childPos, end, childTag, childContentStart, childContentEnd, childHeaderStart, childTotalEnd))
					{
						// A 2-byte element with tag 0 ends the value: contentEnd stops before it,
						// and totalEnd includes it.
						if (childTag[0] == 0 && childTotalEnd[0] - childHeaderStart[0] == 2)
						{
							contentEnd[0] = childTotalEnd[0] - 2;
							totalEnd[0] = childTotalEnd[0];
							return true;
						}
						childPos = childTotalEnd[0];
					}
					return false;
				}
				else
				{
					for (int i = pos; i < end - 1; i++)
					{
						if ((data[i] & ~32) == 0 && (data[i + 1] & ~32) == 0)
						{
							contentEnd[0] = i;
							totalEnd[0] = i + 2;
							return true;
						}
					}
					return false;
				}
			}
			else if (pos + length > end)
			{
				return false;
			}
			else
			{
				contentEnd[0] = pos + length;
				totalEnd[0] = pos + length;
				return true;
			}
		}

		/// <summary>
		/// Parses the value from Position to Length, which must fill that range exactly (error 446
		/// otherwise), and stores its tag in Identifier. For a constructed value, each contained
		/// element, header included, is copied into its own codec with Identifier set to its tag.
		/// The end-of-contents marker is left out because contentEnd stops before it.
		/// </summary>
		public void DecodeChildren()
		{
			int[] tag = new int[1];
			int[] contentStart = new int[1];
			int[] contentEnd = new int[1];
			int[] headerStart = new int[1];
			int[] totalEnd = new int[1];
			if (!this.TryParseElement(Position, Length, tag, contentStart, contentEnd, headerStart, totalEnd))
			{
				throw new ErrorCodeException(446, "No more data.");
			}
			if (totalEnd[0] != Length)
			{
				throw new ErrorCodeException(446, "Too much data.");
			}
			Identifier = tag[0];
			if ((Identifier & 32) == 32) // constructed
			{
				children = new ObjectList();
				int pos = contentStart[0];
				int limit = contentEnd[0];
				while (pos < limit)
				{
					if (!this.TryParseElement(pos, limit, tag, contentStart, contentEnd, headerStart, totalEnd))
					{
						throw new ErrorCodeException(446, "No more data.");
					}
					BerCodec child = new BerCodec(PacketUtil.SubArray(Buffer, headerStart[0], totalEnd[0] - headerStart[0]));
					child.Identifier = tag[0];
					children.Add(child);
					pos = totalEnd[0];
				}
			}
		}

		/// <summary>
		/// Each child starts at offset 0 of its own copy, so its DecodeChildren parses the whole
		/// copy and the walk reaches every level.
		/// </summary>
		public void DecodeTree()
		{
			DecodeChildren();
			for (int i = 0; i < GetChildCount(); i++)
				GetChild(i).DecodeTree();
		}

		public int GetChildCount()
		{
			return children == null ? 0 : children.Count;
		}

		public BerCodec GetChild(int index)
		{
			return (BerCodec)children[index];
		}

		/// <summary>
		/// Returns the first decoded child whose tag byte equals tagValue, or null when none match
		/// or nothing has been decoded.
		/// </summary>
		public BerCodec FindChildByTag(int tagValue)
		{
			for (int i = 0; i < GetChildCount(); i++)
			{
				if (GetChild(i).GetIdentifier() == tagValue)
				{
					return GetChild(i);
				}
			}

			return null;
		}

		/// <summary>
		/// Same walk as the static TryParseElement, but over Buffer. It throws error 446 instead of
		/// returning false when the length uses more than 4 bytes or comes out negative.
		/// </summary>
		private bool TryParseElement(int start, int end, int[] tag, int[] contentStart, int[] contentEnd, int[] headerStart, int[] totalEnd)
		{
			int pos = start;
			int length = 0;
			bool indefinite = false;
			headerStart[0] = pos;
			if (pos < 0 || end > Buffer.Length || pos + 2 > end)
			{
				return false;
			}
			tag[0] = Buffer[pos++] & 255;
			int lengthByte = Buffer[pos++] & 255;
			if (tag[0] == 0 && lengthByte == 0) // end of contents
			{
				contentStart[0] = pos;
				contentEnd[0] = pos;
				totalEnd[0] = pos;
				return true;
			}
			else if ((lengthByte & 128) > 0)
			{
				lengthByte = (byte) (lengthByte & ~128);
				if (lengthByte > 4)
				{
					throw new ErrorCodeException(446, "Error decoding.");
				}
				if (lengthByte == 0)
				{
					indefinite = true;
				}
				else
				{
					if (pos + lengthByte > end)
					{
						return false;
					}
					for (int i = 0; i < lengthByte; i++)
					{
						length = length << 8 | Buffer[pos++] & 255;
					}
				}
			}
			else
			{
				length = lengthByte;
			}
			if (length < 0)
			{
				throw new ErrorCodeException(446, "Error decoding.");
			}
			contentStart[0] = pos;
			if (indefinite)
			{
				if ((tag[0] & 32) == 32) // constructed: walk the contained values up to end of contents
				{
					int[] childTag = new int[1];
					int[] childContentStart = new int[1];
					int[] childContentEnd = new int[1];
					int[] childHeaderStart = new int[1];
					int[] childTotalEnd = new int[1];
					int childPos = pos;
					if (!HasStackRoom())
					{
						return false;
					}
					while (childPos < end && this.TryParseElement(childPos, end, childTag, childContentStart, childContentEnd, childHeaderStart, childTotalEnd))
					{
						if (childTag[0] == 0 && childTotalEnd[0] - childHeaderStart[0] == 2)
						{
							contentEnd[0] = childTotalEnd[0] - 2;
							totalEnd[0] = childTotalEnd[0];
							return true;
						}
						childPos = childTotalEnd[0];
					}
					return false;
				}
				else
				{
					for (int i = pos; i < end - 1; i++)
					{
						byte first = Buffer[i];
						byte second = Buffer[i + 1];
						if ((first & ~32) == 0 && (second & ~32) == 0)
						{
							contentEnd[0] = i;
							totalEnd[0] = i + 2;
							return true;
						}
					}
					return false;
				}
			}
			else if (pos + length > end)
			{
				return false;
			}
			else
			{
				contentEnd[0] = pos + length;
				totalEnd[0] = pos + length;
				return true;
			}
		}

		/// <summary>
		/// EnsureSufficientExecutionStack throws InsufficientExecutionStackException when the stack
		/// is near its limit; this turns that case into false for the recursive parsers.
		/// </summary>
		private static bool HasStackRoom()
		{
			try
			{
				RuntimeHelpers.EnsureSufficientExecutionStack();
				return true;
			}
			catch (InsufficientExecutionStackException)
			{
				return false;
			}
		}

		/// <summary>
		/// Records the output offset and writes the tag with a 0x80 placeholder length. Calls nest
		/// like brackets and must be closed in reverse order.
		/// </summary>
		public void BeginTagged(int tagValue)
		{
			PushLengthOffset((int)(output.GetLength()));
			try
			{
				output.Write(new byte[]{(byte) tagValue, (byte) 0x80});
			}
			catch (Exception ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		public void EndTagged()
		{
			EndTaggedWithLength(false);
		}

		/// <summary>
		/// Closes the most recently opened header. With indefinite set, the 0x80 placeholder stays
		/// and 00 00 is appended. Otherwise the placeholder becomes the content length: the count
		/// itself below 128, or else 0x80 plus a byte count followed by the inserted length bytes.
		/// For example, 200 bytes of content turn 30 80 into 30 81 C8.
		/// </summary>
		public void EndTaggedWithLength(bool indefinite)
		{
			int offset = PopLengthOffset();
			if(indefinite)
			{
				try
				{
					// end of contents
					output.Write(new byte[2]);
					return;
				}
				catch (Exception ex)
				{
					throw new ErrorCodeException(ex);
				}
			}

			int contentStart = offset + 2;
			int total = (int) output.GetLength();
			int contentLength = total - contentStart;
			byte[] encoded = output.ToArray();
			if(contentLength < 128)
			{
				encoded[offset + 1] = (byte) contentLength;
			}
			else
			{
				byte[] lengthBytes = new byte[4];
				int count = 0;
				int remaining = contentLength;
				// Fills lengthBytes from the right, low byte first, so the last count slots hold
				// the big-endian length.
				while(remaining > 0)
				{
					lengthBytes[3 - count] = (byte) (remaining & 0xFF);
					remaining >>= 8;
					count++;
				}
				encoded[offset + 1] = (byte) (count | 128);
				// Outer headers still open lie before this offset, so their recorded offsets stay
				// valid after the insertion.
				byte[] expanded = new byte[encoded.Length + count];
				SystemClock.CopyArray(encoded, 0, expanded, 0, offset + 2);
				SystemClock.CopyArray(lengthBytes, 4 - count, expanded, offset + 2, count);
				SystemClock.CopyArray(encoded, offset + 2, expanded, offset + 2 + count, encoded.Length - offset - 2);
				encoded = expanded;
			}
			// The whole output is rewritten, since bytes were inserted in the middle.
			output.Reset();
			try
			{
				output.Write(encoded);
			}
			catch(Exception ex)
			{
				throw new ErrorCodeException(ex);
			}
		}

		/// <summary>
		/// Brackets content with a 0x30 header inside the output, unlike SetSequenceTag, which
		/// wraps the whole output in BuildEncoding.
		/// </summary>
		public void BeginSequence()
		{
			BeginTagged(0x30);
		}

		public void EndSequence()
		{
			EndTaggedWithLength(false);
		}

		private void PushLengthOffset(int offset)
		{
			lengthOffsets.Add(offset);
		}

		/// <summary>
		/// Closing when no header is open fails with error 445.
		/// </summary>
		private int PopLengthOffset()
		{
			if(lengthOffsets.Count <= 0)
			{
				throw new ErrorCodeException(445, "Asn encoding error.");
			}
			int offset = (int) ListHelper.LastOrNull(lengthOffsets);
			lengthOffsets.RemoveAt(lengthOffsets.Count - 1);
			return offset;
		}
	}

	/// <summary>
	/// Content holds the bytes. LengthOverhead is nonzero when indefinite-length framing is
	/// involved, and WriteRawEncoding turns it into the receiving writer's ExtraLength.
	/// </summary>
	internal sealed class EncodedValue
	{
		internal byte[] Content;
		internal int LengthOverhead = 0;
	}

	internal sealed class ObjectList : ArrayList
	{
		public ObjectList() : base() {}
		public ObjectList(ICollection items) : base(items) {}
		public ObjectList(int capacity) : base(capacity) {}

		internal int GetCount()
		{
			return this.Count;
		}

		/// <summary>
		/// Sets Count to size by removing items past it or appending nulls up to it.
		/// </summary>
		internal void Truncate(int size)
		{
			if(size < this.Count)
			{
				this.RemoveRange(size, this.Count - size);
			}
			else
			{
				for(; this.Count < size; this.Add(null))
					;
			}
		}

		/// <summary>
		/// Takes the item before the index, the reverse of InsertItem.
		/// </summary>
		internal void InsertAt(object item, int index)
		{
			this.Insert(index, item);
		}

		internal void Append(object item)
		{
			this.Add(item);
		}

		internal void AppendRange(ICollection items)
		{
			this.AddRange(items);
		}

		internal void InsertItem(int index, object item)
		{
			this.InsertAt(item, index);
		}

		internal void SetAt(object item, int index)
		{
			this[index] = item;
		}

		internal bool IsEmpty()
		{
			return this.Count == 0;
		}

		internal object GetAt(int index)
		{
			return this[index];
		}

		/// <summary>
		/// Removes only the first equal item and reports whether one was found.
		/// </summary>
		internal bool RemoveItem(object item)
		{
			int index = this.IndexOf(item);
			bool found = index != -1;
			if (found)
			{
				this.RemoveAt(this.IndexOf(item));
			}
			return found;
		}

		internal void RemoveAtIndex(int index)
		{
			this.RemoveAt(index);
		}

		/// <summary>
		/// Formats as [a, b] from each item's ToString.
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.Append('[');
			int index = 0;
			while(index < this.Count)
			{
				if(index > 0)
					builder.Append(", ");
				builder.Append(this[index].ToString());
				index++;
			}
			builder.Append(']');
			return builder.ToString();
		}

		/// <summary>
		/// Copies the items into a new list; the items themselves are shared.
		/// </summary>
		public override object Clone()
		{
			return new ObjectList(this);
		}
	}
}
