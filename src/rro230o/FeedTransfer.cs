// The feed transfer: FeedSources tells a URI's kind, FeedTransfer holds a request and its character sink, ContentReaderFactory hands out the
// ContentReader that reads the content, TransferHandler handles headers and the encoding, and ICharSink/IContentListener are the sinks characters go to.
using System;
using System.IO;
using System.Text;
using EvdeFen.Sql;

namespace rro230o {
	enum FeedSourceKind { NONE, FILE, HTTP, HTTPS }

	static class FeedSources {
		/// <summary>HTTP or HTTPS by scheme; otherwise a file, unless an absolute path names no file.</summary>
		public static FeedSourceKind GetKind(string uri, IDataConnection connection) {
			if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return FeedSourceKind.HTTP;
			if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return FeedSourceKind.HTTPS;
			string path = EngineUtil.FileUriToPath(uri);
			return Path.IsPathRooted(path) && !File.Exists(path) ? FeedSourceKind.NONE : FeedSourceKind.FILE;
		}
	}

	/// <summary>Receives the characters of a transfer: Begin starts, Write delivers, Finish ends.</summary>
	interface ICharSink {
		void Write(char[] buffer);
		void Write(char[] buffer, int start, int count);
		void Begin();
		void Finish();
	}

	/// <summary>A content listener: WriteText takes whole content, Flush flushes, SetContentType gives the content type.</summary>
	interface IContentListener : ICharSink {
		void WriteText(string content);
		void Flush();
		void SetContentType(string contentType);
	}

	class FeedTransfer {
		internal readonly OperationContext Context;
		internal readonly AttributeItem Request;
		private ICharSink sink;

		public FeedTransfer(OperationContext context, AttributeItem request) {
			Context = context;
			Request = request;
		}

		public void SetSink(ICharSink sink) { this.sink = sink; }

		/// <summary>The sink the characters go to.</summary>
		public object GetSink() { return sink; }

		/// <summary>The request that says what to fetch.</summary>
		public object GetRequest() { return Request; }
	}

	/// <summary>A transfer's target: its character sink and its request.</summary>
	class TransferTarget {
		internal readonly ICharSink Sink;
		internal readonly AttributeItem Request;

		public TransferTarget(object sink, object request) {
			Sink = (ICharSink)sink;
			Request = (AttributeItem)request;
		}
	}

	abstract class TransferHandler {
		protected readonly FeedTransfer transfer;
		private string charset;

		protected TransferHandler(FeedTransfer transfer) { this.transfer = transfer; }

		/// <summary>Called for each response header; the charset of Content-Type becomes the default encoding.</summary>
		public virtual void OnHeader(string name, string value) {
			if (!EngineUtil.EqualsIgnoreCase(name, "Content-Type")) return;
			int at = value.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
			if (at >= 0) charset = value.Substring(at + 8).Trim('"', ' ', ';');
		}

		/// <summary>The content's encoding: a byte order mark wins, then the header's charset, then the default.</summary>
		protected internal virtual string DetectEncoding(byte[] data, string defaultEncoding, bool[] hasMark, int[] offset) {
			string detected = EngineUtil.DetectByteOrderMark(data, hasMark, offset);
			return hasMark[0] ? detected : (charset ?? defaultEncoding);
		}
	}

	class ContentReader {
		private readonly TransferHandler handler;
		private volatile bool aborted;
		private Stream source;

		internal ContentReader(TransferHandler handler) { this.handler = handler; }

		/// <summary>Reads the request's content and hands it, decoded, to the target's sink.</summary>
		public void Read(TransferTarget target) {
			string uri = target.Request.Get("URI");
			FeedSourceKind kind = FeedSources.GetKind(uri, null);
			if (kind == FeedSourceKind.HTTP || kind == FeedSourceKind.HTTPS) source = HttpFetcher.Fetch(target.Request, handler);
			else source = File.OpenRead(EngineUtil.FileUriToPath(uri));
			byte[] data;
			using (MemoryStream buffer = new MemoryStream()) {
				source.CopyTo(buffer);
				data = buffer.ToArray();
			}
			bool[] hasMark = new bool[1];
			int[] offset = new int[1];
			string encoding = handler == null ? EngineUtil.DetectByteOrderMark(data, hasMark, offset) : handler.DetectEncoding(data, "utf-8", hasMark, offset);
			if (!hasMark[0]) offset[0] = 0;
			ICharSink sink = target.Sink;
			if (sink == null) return;
			sink.Begin();
			Decoder decoder = Encoding.GetEncoding(encoding ?? "utf-8").GetDecoder();
			char[] chars = new char[4096];
			for (int at = offset[0]; at < data.Length && !aborted; at += 1024) {
				int count = decoder.GetChars(data, at, Math.Min(1024, data.Length - at), chars, 0, at + 1024 >= data.Length);
				sink.Write(chars, 0, count);
			}
			sink.Finish();
		}

		/// <summary>Stops the transfer: no more characters are delivered.</summary>
		public void Abort() { aborted = true; }

		/// <summary>Releases the content's source.</summary>
		public void Release() {
			if (source != null) source.Dispose();
		}
	}

	class ContentReaderFactory {
		private static readonly ContentReaderFactory instance = new ContentReaderFactory();
		public static ContentReaderFactory GetInstance() { return instance; }
		public ContentReader Create(FeedTransfer transfer, TransferHandler handler) { return new ContentReader(handler); }
		public ContentReader Create(FeedTransfer transfer) { return new ContentReader(null); }
	}

	static class TransferSettings {
		private static readonly string[] settings = { "ProxyServer", "ProxyPort", "ProxyAuthScheme", "ProxyUser", "ProxyPassword", "ProxyAutoDetect",
			"ProxyExceptions", "ProxySSLType", "FirewallType", "FirewallServer", "FirewallPort", "FirewallUser", "FirewallPassword", "SSLServerCert" };

		/// <summary>Puts the connection's proxy, firewall and SSL settings on a request.</summary>
		public static void CopyProxySettings(OperationContext context, AttributeItem request, FeedConnection connection) { Copy(settings, request, connection); }

		/// <summary>Puts the connection's values of the named settings on a request that has none of its own.</summary>
		internal static void Copy(string[] names, AttributeItem request, IDataConnection connection) {
			foreach (string name in names) {
				string value = connection == null ? null : connection.GetConnectionProperty(name);
				if (!EngineUtil.IsEmpty(value) && EngineUtil.IsEmpty(request.Get(name))) request.Set(name, value);
			}
		}
	}
}
