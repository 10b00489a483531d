// The feed transfer: KDg tells a URI's kind, KDY holds a request and its character sink, KDU hands out the
// KET that reads the content, KDV handles headers and the encoding, and Kg/nU are the sinks characters go to.
using System;
using System.IO;
using System.Text;
using EvdeFen.Sql;

namespace rro230o {
	enum KDp { NONE, FILE, HTTP, HTTPS }

	static class KDg {
		/// <summary>HTTP or HTTPS by scheme; otherwise a file, unless an absolute path names no file.</summary>
		public static KDp I(string uri, IDataConnection connection) {
			if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return KDp.HTTP;
			if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return KDp.HTTPS;
			string path = YW.W(uri);
			return Path.IsPathRooted(path) && !File.Exists(path) ? KDp.NONE : KDp.FILE;
		}
	}

	/// <summary>Receives the characters of a transfer: h starts, wy and P deliver, m ends.</summary>
	interface Kg {
		void wy(char[] buffer);
		void P(char[] buffer, int start, int count);
		void h();
		void m();
	}

	/// <summary>A content listener: E takes whole content, P flushes, v gives the content type.</summary>
	interface nU : Kg {
		void E(string content);
		void P();
		void v(string contentType);
	}

	class KDY {
		internal readonly pCS Context;
		internal readonly pWg Request;
		private Kg sink;

		public KDY(pCS context, pWg request) {
			Context = context;
			Request = request;
		}

		public void I(Kg sink) { this.sink = sink; }

		/// <summary>The sink the characters go to.</summary>
		public object f() { return sink; }

		/// <summary>The request that says what to fetch.</summary>
		public object C() { return Request; }
	}

	/// <summary>A transfer's target: its character sink and its request.</summary>
	class KDK {
		internal readonly Kg Sink;
		internal readonly pWg Request;

		public KDK(object sink, object request) {
			Sink = (Kg)sink;
			Request = (pWg)request;
		}
	}

	abstract class KDV {
		protected readonly KDY transfer;
		private string charset;

		protected KDV(KDY transfer) { this.transfer = transfer; }

		/// <summary>Called for each response header; the charset of Content-Type becomes the default encoding.</summary>
		public virtual void F(string name, string value) {
			if (!YW.sy(name, "Content-Type")) return;
			int at = value.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
			if (at >= 0) charset = value.Substring(at + 8).Trim('"', ' ', ';');
		}

		/// <summary>The content's encoding: a byte order mark wins, then the header's charset, then the default.</summary>
		protected internal virtual string lj(byte[] data, string defaultEncoding, bool[] hasMark, int[] offset) {
			string detected = YW.UK(data, hasMark, offset);
			return hasMark[0] ? detected : (charset ?? defaultEncoding);
		}
	}

	class KET {
		private readonly KDV handler;
		private volatile bool aborted;
		private Stream source;

		internal KET(KDV handler) { this.handler = handler; }

		/// <summary>Reads the request's content and hands it, decoded, to the target's sink.</summary>
		public void jy(KDK target) {
			string uri = target.Request.Ua("URI");
			KDp kind = KDg.I(uri, null);
			if (kind == KDp.HTTP || kind == KDp.HTTPS) source = KDq.A(target.Request, handler);
			else source = File.OpenRead(YW.W(uri));
			byte[] data;
			using (MemoryStream buffer = new MemoryStream()) {
				source.CopyTo(buffer);
				data = buffer.ToArray();
			}
			bool[] hasMark = new bool[1];
			int[] offset = new int[1];
			string encoding = handler == null ? YW.UK(data, hasMark, offset) : handler.lj(data, "utf-8", hasMark, offset);
			if (!hasMark[0]) offset[0] = 0;
			Kg sink = target.Sink;
			if (sink == null) return;
			sink.h();
			Decoder decoder = Encoding.GetEncoding(encoding ?? "utf-8").GetDecoder();
			char[] chars = new char[4096];
			for (int at = offset[0]; at < data.Length && !aborted; at += 1024) {
				int count = decoder.GetChars(data, at, Math.Min(1024, data.Length - at), chars, 0, at + 1024 >= data.Length);
				sink.P(chars, 0, count);
			}
			sink.m();
		}

		/// <summary>Stops the transfer: no more characters are delivered.</summary>
		public void jP() { aborted = true; }

		/// <summary>Releases the content's source.</summary>
		public void xj() {
			if (source != null) source.Dispose();
		}
	}

	class KDU {
		private static readonly KDU instance = new KDU();
		public static KDU u() { return instance; }
		public KET f(KDY transfer, KDV handler) { return new KET(handler); }
		public KET J(KDY transfer) { return new KET(null); }
	}

	static class KDo {
		private static readonly string[] settings = { "ProxyServer", "ProxyPort", "ProxyAuthScheme", "ProxyUser", "ProxyPassword", "ProxyAutoDetect",
			"ProxyExceptions", "ProxySSLType", "FirewallType", "FirewallServer", "FirewallPort", "FirewallUser", "FirewallPassword", "SSLServerCert" };

		/// <summary>Puts the connection's proxy, firewall and SSL settings on a request.</summary>
		public static void v(pCS context, pWg request, XR connection) { Copy(settings, request, connection); }

		/// <summary>Puts the connection's values of the named settings on a request that has none of its own.</summary>
		internal static void Copy(string[] names, pWg request, IDataConnection connection) {
			foreach (string name in names) {
				string value = connection == null ? null : connection.GetConnectionProperty(name);
				if (!YW.Lv(value) && YW.Lv(request.Ua(name))) request.cD(name, value);
			}
		}
	}
}
