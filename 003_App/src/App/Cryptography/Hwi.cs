// Hwi: a growing byte buffer that encoders write into and read back as one array.
using System.IO;

namespace App.Cryptography {
	internal sealed class Hwi {
		private readonly MemoryStream bytes = new MemoryStream();

		internal void mW(int value) { bytes.WriteByte((byte)value); }
		internal void mW(long value) { bytes.WriteByte((byte)value); }
		internal void mW(byte[] data) { bytes.Write(data, 0, data.Length); }
		internal long N() { return bytes.Length; }
		internal byte[] P() { return bytes.ToArray(); }
		internal void S() { bytes.SetLength(0); }
	}
}
