// Transport base under ProxiedSocket: receive buffer and line framing, TLS plumbing, close handling; its interfaces and event router.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

namespace App.Cryptography {
	interface IConnectionListener {
		void OnConnected(int code, string description);
		void OnConnectionStatus(string message, int code, string description);
		void OnDataIn(byte[] data, bool lineComplete);
		void OnError(int code, string description);
		void OnReadyToSend();
		void OnDisconnected(int code, string description);
	}

	interface IConnectionSink {
		void LogInfo(string message);
		void ValidateServerCertificate(byte[] certData, string subject, string issuer, string status, bool[] accept);
	}

	interface ISocketConnection {
		void AttachSocket(Socket socket);
		void BeginReceive();
		void ChangeConnection(bool connect, bool blocking);
		object GetConnectionToken();
		TlsConnectionBase GetSecureChannel();
		void SetSecureChannel(TlsConnectionBase channel);
		void SetHandshakeComplete(bool value);
		byte[] GetEol();
		void SetEol(byte[] eol);
		bool GetSingleLineMode();
		void SetSingleLineMode(bool value);
		void SetMaxLineLength(int value);
		void SetReceiving(bool value);
		void Write(byte[] data, int offset, int length);
		void WriteChunk(byte[] data, int offset, int length, int mode);
		void SendRaw(byte[] data);
		int GetPendingBytes();
		void PollEvents();
		bool GetForceDisconnect();
		void SetForceDisconnect(bool value);
		bool GetGracefulSslShutdown();
		void SetGracefulSslShutdown(bool value);
		bool GetIgnoreResetErrors();
		void SetIgnoreResetErrors(bool value);
		long GetMaxTransferRate();
		void SetMaxTransferRate(long value);
		bool GetMustUseThreadPool();
		void SetMustUseThreadPool(bool value);
		bool GetShareLocalPort();
		void SetShareLocalPort(bool value);
		bool GetUseHttpPolicyFile();
		void SetUseHttpPolicyFile(bool value);
		bool GetBlocking();
		void SetBlocking(bool value);
		bool GetDebug();
		void SetDebug(bool value);
		int GetIPVersion();
		void SetIPVersion(int value);
		bool GetUseIPv6();
		void SetUseIPv6(bool value);
		bool GetKeepAlive();
		void SetKeepAlive(bool value);
		int GetKeepAliveInterval();
		void SetKeepAliveInterval(int value);
		int GetKeepAliveTime();
		void SetKeepAliveTime(int value);
		bool GetLingerEnabled();
		void SetLingerEnabled(bool value);
		int GetLingerTime();
		void SetLingerTime(int value);
		string GetLocalHost();
		void SetLocalHost(string value);
		int GetLocalPort();
		void SetLocalPort(int value);
		string GetRemoteHost();
		void SetRemoteHost(string value);
		void SetRemotePort(int value);
		int GetReceiveBufferSize();
		void SetReceiveBufferSize(int value);
		int GetSendBufferSize();
		void SetSendBufferSize(int value);
	}

	/// <summary>
	/// Received bytes collect in biw from biy (first undelivered) to bja (end); biz is where the
	/// search for the line end resumes. With a TLS channel raw reads go to bjv and the channel's
	/// plaintext is pulled into biw. Every member runs under the shared lock R.
	/// </summary>
	abstract partial class SocketConnectionBase : ConnectionBase {
		static readonly byte[] Lf = { 10 };
		protected internal ProxiedSocket s;
		protected Socket bir, bis;
		protected byte[] biw = new byte[65536], bjv = new byte[65536], bix;
		protected int biy, biz, bja, bjb, G;
		protected long m, bjq;
		protected bool F;
		protected bool bit, biu, biv, bjc, bjf, r;
		protected object bjd;
		protected QuicException bje;
		protected TlsConnectionBase bju;
		byte[] eol = EmptyBytes;
		int maxLineLength = 2048;
		bool singleLineMode, receiving, eof, delivering, plainReadPending, handshakeComplete;
		bool forceDisconnect, gracefulSslShutdown, ignoreResetErrors, mustUseThreadPool, shareLocalPort, useHttpPolicyFile;
		long maxTransferRate, rateWindowStart, rateWindowBytes;
		QuicException closeError;

		protected SocketConnectionBase(ProxiedSocket owner, Socket accepted, object context) : base(context) {
			s = owner;
			bis = accepted;
			InitContext(context ?? owner.SyncRoot);
		}

		public abstract void BeginReceive();
		public abstract void SendData(byte[] data, int offset, int size, int evt, bool blocking);
		protected abstract void ConnectSocket();
		protected abstract void DisconnectSocket();

		public override void OnError(int code, string message) {
			s.OnError(code, message);
		}
		public override void ReleaseReferences(bool disposing) {
			Close(disposing);
			base.ReleaseReferences(disposing);
		}
		/// <summary>Closes the channel and the socket without raising events.</summary>
		public virtual void Close(bool disposing) {
			lock (R) {
				CloseChannel(false);
				DisconnectSocket();
			}
		}

		public void AttachSocket(Socket socket) {
			bis = socket;
		}
		public void ChangeConnection(bool connect, bool blocking) {
			lock (R) {
				if (connect) {
					bje = closeError = null;
					eof = plainReadPending = handshakeComplete = false;
					biy = biz = bja = 0;
					bju = null;
					ConnectSocket();
				} else
					mQ(gracefulSslShutdown, false);
			}
		}
		public object GetConnectionToken() {
			return bir;
		}
		public TlsConnectionBase GetSecureChannel() {
			return bju;
		}
		/// <summary>Puts a TLS channel under the connection and starts its handshake; a read already pending lands in biw as raw bytes.</summary>
		public void SetSecureChannel(TlsConnectionBase channel) {
			lock (R) {
				plainReadPending = !F;
				handshakeComplete = false;
				bju = channel;
				if (channel == null)
					return;
				channel.Start(this);
				if (F)
					BeginReceive();
			}
		}
		public void SetHandshakeComplete(bool value) {
			lock (R) {
				handshakeComplete = value;
				if (value)
					FQ();
			}
		}
		public Hashtable GetSslInfo() {
			return bju == null ? null : bju.GetInfo();
		}
		public byte[] GetEol() {
			return eol;
		}
		public void SetEol(byte[] value) {
			eol = value ?? EmptyBytes;
			biz = biy;
		}
		public bool GetSingleLineMode() {
			return singleLineMode;
		}
		public void SetSingleLineMode(bool value) {
			singleLineMode = value;
			biz = biy;
		}
		public void SetMaxLineLength(int value) {
			maxLineLength = value;
		}
		public void SetReceiving(bool value) {
			lock (R) {
				receiving = value;
				if (value)
					FQ();
			}
		}
		public void Write(byte[] data, int offset, int length) {
			WriteChunk(data, offset, length, 0);
		}
		/// <summary>Sends through the TLS channel when there is one; mode 1 raises no DataOut report.</summary>
		public void WriteChunk(byte[] data, int offset, int length, int mode) {
			TlsConnectionBase channel = bju;
			if (channel == null) {
				SendData(data, offset, length, mode, biu);
				return;
			}
			channel.Write(data, offset, length);
			if (mode != 1)
				mF(length, PacketUtil.CopyRange(data, offset, length));
		}
		/// <summary>Sends bytes as they are, past any TLS channel (proxy handshakes, TLS records).</summary>
		public void SendRaw(byte[] data) {
			SendData(data, 0, data.Length, 1, true);
		}
		public int GetPendingBytes() {
			lock (R) {
				int pending = bja - biy;
				try {
					if (bir != null)
						pending += bir.Available;
				} catch (SocketException) {
				}
				return pending;
			}
		}
		public void PollEvents() {
			FQ();
		}
		public bool GetForceDisconnect() {
			return forceDisconnect;
		}
		public void SetForceDisconnect(bool value) {
			forceDisconnect = value;
		}
		public bool GetGracefulSslShutdown() {
			return gracefulSslShutdown;
		}
		public void SetGracefulSslShutdown(bool value) {
			gracefulSslShutdown = value;
		}
		public bool GetIgnoreResetErrors() {
			return ignoreResetErrors;
		}
		public void SetIgnoreResetErrors(bool value) {
			ignoreResetErrors = value;
		}
		public long GetMaxTransferRate() {
			return maxTransferRate;
		}
		public void SetMaxTransferRate(long value) {
			maxTransferRate = value;
		}
		public bool GetMustUseThreadPool() {
			return mustUseThreadPool;
		}
		public void SetMustUseThreadPool(bool value) {
			mustUseThreadPool = value;
		}
		public bool GetShareLocalPort() {
			return shareLocalPort;
		}
		public void SetShareLocalPort(bool value) {
			shareLocalPort = value;
		}
		public bool GetUseHttpPolicyFile() {
			return useHttpPolicyFile;
		}
		public void SetUseHttpPolicyFile(bool value) {
			useHttpPolicyFile = value;
		}

		/// <summary>A receive has completed with n bytes (0 = the peer closed, bje = receive error).</summary>
		protected void f(int n) {
			F = true;
			if (bje != null) {
				QuicException error = bje;
				bje = null;
				if (closeError == null)
					closeError = error;
				eof = true;
			} else if (n <= 0)
				eof = true;
			else {
				bool plain = bju == null || plainReadPending;
				s.A(1, plain ? biw : bjv, plain ? bja : 0, n);
				if (bju == null)
					bja += n;
				else
					bju.Feed(plain ? biw : bjv, plain ? bja : 0, n);
			}
			plainReadPending = false;
			if (eof && bju != null)
				bju.EndOfInput();
			FQ();
		}
		/// <summary>Delivers what is buffered while receiving is on, then reads on; after the end of input it closes once all is delivered.</summary>
		protected void FQ() {
			if (bir == null)
				return;
			Deliver();
			if (bir == null)
				return;
			if (eof) {
				if (bju != null && !bju.InputClosed)
					return;
				if (bja > biy || bju != null && bju.Qr())
					return;
				// The peer left before the owner's proxy or TLS handshake ended (state 1).
				if (closeError == null && !s.IsConnected() && !s.IsConnecting() && !s.IsDisconnected())
					closeError = new QuicException(32000, "Remote host disconnected during connection setup.");
				mQ(false, false);
			} else if (F && (bju != null || receiving))
				BeginReceive();
		}
		void Deliver() {
			if (delivering)
				return;
			delivering = true;
			try {
				byte[] piece;
				bool complete;
				while (receiving && bir != null) {
					if (bju != null && handshakeComplete)
						while (bju.Qr() && L() > 0) {
							int count = bju.I(biw, bja, biw.Length - bja);
							s.A(1, biw, bja, count);
							bja += count;
						}
					if (!NextPiece(out piece, out complete))
						break;
					s.ProcessIncoming(piece, complete);
				}
			} catch (Exception ex) {
				closeError = ex as QuicException ?? new QuicException(ex);
				eof = true;
			} finally {
				delivering = false;
			}
		}
		/// <summary>The next piece to deliver: a line without its end (EOL, or LF with any CR before it in single-line mode), a line cut at MaxLineLength, or raw bytes up to MaxLineLength.</summary>
		bool NextPiece(out byte[] piece, out bool complete) {
			piece = null;
			complete = false;
			int available = bja - biy, max = maxLineLength > 0 ? maxLineLength : int.MaxValue;
			if (available <= 0)
				return false;
			int count = Math.Min(available, max), skip = 0;
			byte[] end = singleLineMode ? Lf : eol;
			if (end.Length > 0) {
				int at = IndexOf(end, Math.Max(biz, biy));
				if (at >= 0 && at - biy <= max) {
					count = at - biy;
					skip = end.Length;
					complete = true;
					if (singleLineMode && count > 0 && biw[at - 1] == 13) {
						count--;
						skip++;
					}
				} else if (available < max && !eof && !(biy == 0 && bja == biw.Length)) {
					biz = Math.Max(biy, bja - end.Length + 1);
					return false;
				} else
					count = Math.Min(count, biw.Length);
			}
			if (s.reduceMemoryAllocation && bix != null && count <= bix.Length) {
				Buffer.BlockCopy(biw, biy, bix, 0, count);
				s.bufferChunkSize = count;
				piece = bix;
			} else
				piece = PacketUtil.CopyRange(biw, biy, count);
			biy += count + skip;
			biz = biy;
			return true;
		}
		int IndexOf(byte[] pattern, int from) {
			for (int i = from; i <= bja - pattern.Length; i++) {
				int j = 0;
				while (j < pattern.Length && biw[i + j] == pattern[j])
					j++;
				if (j == pattern.Length)
					return i;
			}
			return -1;
		}
		/// <summary>Free room at the end of biw, after moving undelivered bytes to the front.</summary>
		protected int L() {
			if (biy > 0) {
				Buffer.BlockCopy(biw, biy, biw, 0, bja - biy);
				bja -= biy;
				biz -= biy;
				biy = 0;
			}
			return biw.Length - bja;
		}
		protected int N(int position, int count) {
			return position + count;
		}
		/// <summary>The TLS channel has new plaintext.</summary>
		internal void OnChannelData() {
			lock (R)
				FQ();
		}
		/// <summary>The TLS channel has no more input; an error replaces the clean end.</summary>
		internal void OnChannelClosed(QuicException error) {
			lock (R) {
				if (error != null && closeError == null)
					closeError = error;
				eof = true;
				FQ();
			}
		}
		/// <summary>Closes the connection and tells the owner; quiet skips the owner.</summary>
		protected void mQ(bool graceful, bool quiet) {
			QuicException error = closeError;
			closeError = null;
			bool open = bir != null;
			if (open && !quiet)
				s.OnClosing(error);
			CloseChannel(graceful && open);
			DisconnectSocket();
			eof = false;
			if (!quiet)
				s.OnConnectFailed(error);
			DictionaryUtil.J(R);
		}
		void CloseChannel(bool graceful) {
			TlsConnectionBase channel = bju;
			bju = null;
			handshakeComplete = false;
			if (channel != null)
				channel.Close(graceful && bir != null);
		}
		/// <summary>The socket is connected: the owner starts its proxy or TLS handshake or reports the connection.</summary>
		protected new void S() {
			s.OnConnected(null);
		}
		protected void y(QuicException error) {
			s.OnConnected(error ?? new QuicException(32000, "Could not establish connection."));
		}
		protected void i() {
			CloseChannel(false);
			DisconnectSocket();
		}
		protected bool V() {
			return bir != null;
		}
		protected bool g() {
			return bir != null && bir.Connected;
		}
		protected void X(QuicException error) {
			if (closeError == null)
				closeError = error;
		}
		/// <summary>Binding from the privileged ports 512-999 is not asked for: no setting of these classes turns it on.</summary>
		protected bool XQ() {
			return false;
		}
		protected bool Xe() {
			return ignoreResetErrors;
		}
		protected bool Xz() {
			return shareLocalPort;
		}
		/// <summary>The socket can take data again.</summary>
		protected void FG() {
			s.TryFinishConnect();
		}
		/// <summary>A send failed and the socket was closed.</summary>
		protected void FG(QuicException error) {
			CloseChannel(false);
			s.OnClosing(error);
			s.OnConnectFailed(error);
		}
		/// <summary>A send would block: not ready to send until the socket is writable.</summary>
		protected void K() {
			s.ClearEolFlag();
		}
		protected void mF(int count, byte[] data) {
			s.NotifyRawData(2, data);
		}
		/// <summary>With MaxTransferRate set, waits until this second's byte budget allows another send.</summary>
		protected void q() {
			if (maxTransferRate <= 0)
				return;
			for (; ; ) {
				long now = SystemClock.L();
				if (now - rateWindowStart >= 1000) {
					rateWindowStart = now;
					rateWindowBytes = m;
				}
				if (m - rateWindowBytes < maxTransferRate)
					return;
				DictionaryUtil.c(R, (int)Math.Max(1, rateWindowStart + 1000 - now));
			}
		}
	}

	/// <summary>Queues events raised off the event thread; Dispatch raises them on it.</summary>
	sealed class EventRouter {
		readonly ProxiedSocket owner;
		readonly Queue<Action> queue = new Queue<Action>();
		public EventRouter(ProxiedSocket owner) {
			this.owner = owner;
		}
		void Add(Action action) {
			lock (queue)
				queue.Enqueue(action);
			DictionaryUtil.J(owner.SyncRoot);
		}
		public void QueueLog(string message) {
			Add(() => owner.LogInfo(message));
		}
		public void QueueCertificate(byte[] certData, string subject, string issuer, string status, bool[] accept) {
			Add(() => owner.ValidateServerCertificate(certData, subject, issuer, status, accept));
		}
		public void QueueConnectResult(QuicException error) {
			Add(() => owner.NotifyConnectResult(error));
		}
		public void QueueDisconnected(QuicException error) {
			Add(() => owner.NotifyDisconnected(error));
		}
		public void QueueSslHandshakeDone(QuicException error) {
			Add(() => owner.OnSslHandshakeDone(error));
		}
		public void QueueStatus(string message, QuicException error) {
			Add(() => owner.LogEvent(message, error));
		}
		/// <summary>Raises the queued events in order; each leaves the queue once raised, so IsDone means all are through.</summary>
		public void Dispatch() {
			for (; ; ) {
				Action action;
				lock (queue) {
					if (queue.Count == 0)
						return;
					action = queue.Peek();
				}
				try {
					action();
				} finally {
					lock (queue)
						queue.Dequeue();
					DictionaryUtil.J(owner.SyncRoot);
				}
			}
		}
		public bool IsDone() {
			lock (queue)
				return queue.Count == 0;
		}
	}
}
