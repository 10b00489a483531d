// ByteOutputBuffer: a growing byte buffer that encoders write into and read back as one array.
using System.IO;

namespace App.Cryptography {
	internal sealed class ByteOutputBuffer {
		private readonly MemoryStream bytes = new MemoryStream();

		internal void WriteByte(int value) { bytes.WriteByte((byte)value); }
		internal void WriteByte(long value) { bytes.WriteByte((byte)value); }
		internal void Write(byte[] data) { bytes.Write(data, 0, data.Length); }
		internal long GetLength() { return bytes.Length; }
		internal byte[] ToArray() { return bytes.ToArray(); }
		internal void Reset() { bytes.SetLength(0); }
	}
}
