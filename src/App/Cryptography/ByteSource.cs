// Java-style byte streams over a .NET Stream: ByteSource, the file source and the buffered wrapper.
namespace App.Cryptography {
	partial class ByteSource : System.IO.Stream {
		readonly System.IO.Stream inner;
		public ByteSource(System.IO.Stream inner) {
			this.inner = inner;
		}
		/// <summary>Bytes that can still be read without blocking, 0 when unknown.</summary>
		internal int Available() {
			return inner.CanSeek ? (int)System.Math.Min(int.MaxValue, System.Math.Max(0, inner.Length - inner.Position)) : 0;
		}
		public override int ReadByte() => inner.ReadByte();
		public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
		public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
		public override bool CanRead => inner.CanRead;
		public override bool CanSeek => inner.CanSeek;
		public override bool CanWrite => inner.CanWrite;
		public override long Length => inner.Length;
		public override long Position { get => inner.Position; set => inner.Position = value; }
		public override void Flush() => inner.Flush();
		public override long Seek(long offset, System.IO.SeekOrigin origin) => inner.Seek(offset, origin);
		public override void SetLength(long value) => inner.SetLength(value);
		protected override void Dispose(bool disposing) {
			if (disposing)
				inner.Dispose();
			base.Dispose(disposing);
		}
	}
	sealed partial class FileStreamSource : ByteSource {
		public FileStreamSource(string path) : base(new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
		}
	}
	/// <summary>Buffers another source, reading on from where it stands; closing it closes that source.</summary>
	sealed partial class StreamByteSource : ByteSource {
		public StreamByteSource(ByteSource source) : base(new System.IO.BufferedStream(source)) {
		}
	}
}
