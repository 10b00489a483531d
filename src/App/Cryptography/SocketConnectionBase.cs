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
		bool GetNoDelay();
		void SetNoDelay(bool value);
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
	/// Received bytes collect in receiveBuffer from readStart (first undelivered) to readEnd (end); scanFrom is where the
	/// search for the line end resumes. With a TLS channel raw reads go to rawBuffer and the channel's
	/// plaintext is pulled into receiveBuffer. Every member runs under the shared lock SyncRoot.
	/// </summary>
	abstract partial class SocketConnectionBase : ConnectionBase {
		static readonly byte[] Lf = { 10 };
		protected internal ProxiedSocket Owner;
		protected Socket socket, pendingSocket;
		protected byte[] receiveBuffer = new byte[65536], rawBuffer = new byte[65536], pieceBuffer;
		protected int readStart, scanFrom, readEnd, connectState, lastSendCount;
		protected long totalBytesSent, lastSendTime;
		protected bool readyToReceive;
		protected bool writable, blockingMode, biv, sending, bjf, r;
		protected object sendingThread;
		protected ErrorCodeException pendingError;
		protected TlsConnectionBase secureChannel;
		byte[] eol = EmptyBytes;
		int maxLineLength = 2048;
		bool singleLineMode, receiving, eof, delivering, plainReadPending, handshakeComplete;
		bool forceDisconnect, gracefulSslShutdown, ignoreResetErrors, mustUseThreadPool, shareLocalPort, useHttpPolicyFile;
		long maxTransferRate, rateWindowStart, rateWindowBytes;
		ErrorCodeException closeError;

		protected SocketConnectionBase(ProxiedSocket owner, Socket accepted, object context) : base(context) {
			Owner = owner;
			pendingSocket = accepted;
			InitContext(context ?? owner.SyncRoot);
		}

		public abstract void BeginReceive();
		public abstract void SendData(byte[] data, int offset, int size, int mode, bool blocking);
		protected abstract void ConnectSocket();
		protected abstract void DisconnectSocket();

		public override void OnError(int code, string message) {
			Owner.OnError(code, message);
		}
		public override void ReleaseReferences(bool disposing) {
			Close(disposing);
			base.ReleaseReferences(disposing);
		}
		/// <summary>Closes the channel and the socket without raising events.</summary>
		public virtual void Close(bool disposing) {
			lock (SyncRoot) {
				CloseChannel(false);
				DisconnectSocket();
			}
		}

		public void AttachSocket(Socket socket) {
			pendingSocket = socket;
		}
		public void ChangeConnection(bool connect, bool blocking) {
			lock (SyncRoot) {
				if (connect) {
					pendingError = closeError = null;
					eof = plainReadPending = handshakeComplete = false;
					readStart = scanFrom = readEnd = 0;
					secureChannel = null;
					ConnectSocket();
				} else
					CloseAndNotify(gracefulSslShutdown, false);
			}
		}
		public object GetConnectionToken() {
			return socket;
		}
		public TlsConnectionBase GetSecureChannel() {
			return secureChannel;
		}
		/// <summary>Puts a TLS channel under the connection and starts its handshake; a read already pending lands in receiveBuffer as raw bytes.</summary>
		public void SetSecureChannel(TlsConnectionBase channel) {
			lock (SyncRoot) {
				plainReadPending = !readyToReceive;
				handshakeComplete = false;
				secureChannel = channel;
				if (channel == null)
					return;
				channel.Start(this);
				if (readyToReceive)
					BeginReceive();
			}
		}
		public void SetHandshakeComplete(bool value) {
			lock (SyncRoot) {
				handshakeComplete = value;
				if (value)
					ProcessReceived();
			}
		}
		public Hashtable GetSslInfo() {
			return secureChannel == null ? null : secureChannel.GetInfo();
		}
		public byte[] GetEol() {
			return eol;
		}
		public void SetEol(byte[] value) {
			eol = value ?? EmptyBytes;
			scanFrom = readStart;
		}
		public bool GetSingleLineMode() {
			return singleLineMode;
		}
		public void SetSingleLineMode(bool value) {
			singleLineMode = value;
			scanFrom = readStart;
		}
		public void SetMaxLineLength(int value) {
			maxLineLength = value;
		}
		public void SetReceiving(bool value) {
			lock (SyncRoot) {
				receiving = value;
				if (value)
					ProcessReceived();
			}
		}
		public void Write(byte[] data, int offset, int length) {
			WriteChunk(data, offset, length, 0);
		}
		/// <summary>Sends through the TLS channel when there is one; mode 1 raises no DataOut report.</summary>
		public void WriteChunk(byte[] data, int offset, int length, int mode) {
			TlsConnectionBase channel = secureChannel;
			if (channel == null) {
				SendData(data, offset, length, mode, blockingMode);
				return;
			}
			channel.Write(data, offset, length);
			if (mode != 1)
				ReportDataOut(length, PacketUtil.SubArray(data, offset, length));
		}
		/// <summary>Sends bytes as they are, past any TLS channel (proxy handshakes, TLS records).</summary>
		public void SendRaw(byte[] data) {
			SendData(data, 0, data.Length, 1, true);
		}
		public int GetPendingBytes() {
			lock (SyncRoot) {
				int pending = readEnd - readStart;
				try {
					if (socket != null)
						pending += socket.Available;
				} catch (SocketException) {
				}
				return pending;
			}
		}
		public void PollEvents() {
			ProcessReceived();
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

		/// <summary>A receive has completed with n bytes (0 = the peer closed, pendingError = receive error).</summary>
		protected void OnReceiveCompleted(int count) {
			readyToReceive = true;
			if (pendingError != null) {
				ErrorCodeException error = pendingError;
				pendingError = null;
				if (closeError == null)
					closeError = error;
				eof = true;
			} else if (count <= 0)
				eof = true;
			else {
				bool plain = secureChannel == null || plainReadPending;
				Owner.RecordData(1, plain ? receiveBuffer : rawBuffer, plain ? readEnd : 0, count);
				if (secureChannel == null)
					readEnd += count;
				else
					secureChannel.Feed(plain ? receiveBuffer : rawBuffer, plain ? readEnd : 0, count);
			}
			plainReadPending = false;
			if (eof && secureChannel != null)
				secureChannel.EndOfInput();
			ProcessReceived();
		}
		/// <summary>Delivers what is buffered while receiving is on, then reads on; after the end of input it closes once all is delivered.</summary>
		protected void ProcessReceived() {
			if (socket == null)
				return;
			Deliver();
			if (socket == null)
				return;
			if (eof) {
				if (secureChannel != null && !secureChannel.InputClosed)
					return;
				if (readEnd > readStart || secureChannel != null && secureChannel.HasPlaintext())
					return;
				// The peer left before the owner's proxy or TLS handshake ended (state 1).
				if (closeError == null && !Owner.IsConnected() && !Owner.IsDisconnecting() && !Owner.IsDisconnected())
					closeError = new ErrorCodeException(32000, "Remote host disconnected during connection setup.");
				CloseAndNotify(false, false);
			} else if (readyToReceive && (secureChannel != null || receiving))
				BeginReceive();
		}
		void Deliver() {
			if (delivering)
				return;
			delivering = true;
			try {
				byte[] piece;
				bool complete;
				while (receiving && socket != null) {
					if (secureChannel != null && handshakeComplete)
						while (secureChannel.HasPlaintext() && MakeRoom() > 0) {
							int count = secureChannel.ReadPlaintext(receiveBuffer, readEnd, receiveBuffer.Length - readEnd);
							Owner.RecordData(1, receiveBuffer, readEnd, count);
							readEnd += count;
						}
					if (!NextPiece(out piece, out complete))
						break;
					Owner.ProcessIncoming(piece, complete);
				}
			} catch (Exception ex) {
				closeError = ex as ErrorCodeException ?? new ErrorCodeException(ex);
				eof = true;
			} finally {
				delivering = false;
			}
		}
		/// <summary>The next piece to deliver: a line without its end (EOL, or LF with any CR before it in single-line mode), a line cut at MaxLineLength, or raw bytes up to MaxLineLength.</summary>
		bool NextPiece(out byte[] piece, out bool complete) {
			piece = null;
			complete = false;
			int available = readEnd - readStart, max = maxLineLength > 0 ? maxLineLength : int.MaxValue;
			if (available <= 0)
				return false;
			int count = Math.Min(available, max), skip = 0;
			byte[] end = singleLineMode ? Lf : eol;
			if (end.Length > 0) {
				int at = IndexOf(end, Math.Max(scanFrom, readStart));
				if (at >= 0 && at - readStart <= max) {
					count = at - readStart;
					skip = end.Length;
					complete = true;
					if (singleLineMode && count > 0 && receiveBuffer[at - 1] == 13) {
						count--;
						skip++;
					}
				} else if (available < max && !eof && !(readStart == 0 && readEnd == receiveBuffer.Length)) {
					scanFrom = Math.Max(readStart, readEnd - end.Length + 1);
					return false;
				} else
					count = Math.Min(count, receiveBuffer.Length);
			}
			if (Owner.reduceMemoryAllocation && pieceBuffer != null && count <= pieceBuffer.Length) {
				Buffer.BlockCopy(receiveBuffer, readStart, pieceBuffer, 0, count);
				Owner.bufferChunkSize = count;
				piece = pieceBuffer;
			} else
				piece = PacketUtil.SubArray(receiveBuffer, readStart, count);
			readStart += count + skip;
			scanFrom = readStart;
			return true;
		}
		int IndexOf(byte[] pattern, int from) {
			for (int i = from; i <= readEnd - pattern.Length; i++) {
				int j = 0;
				while (j < pattern.Length && receiveBuffer[i + j] == pattern[j])
					j++;
				if (j == pattern.Length)
					return i;
			}
			return -1;
		}
		/// <summary>Free room at the end of receiveBuffer, after moving undelivered bytes to the front.</summary>
		protected int MakeRoom() {
			if (readStart > 0) {
				Buffer.BlockCopy(receiveBuffer, readStart, receiveBuffer, 0, readEnd - readStart);
				readEnd -= readStart;
				scanFrom -= readStart;
				readStart = 0;
			}
			return receiveBuffer.Length - readEnd;
		}
		protected int Advance(int position, int count) {
			return position + count;
		}
		/// <summary>The TLS channel has new plaintext.</summary>
		internal void OnChannelData() {
			lock (SyncRoot)
				ProcessReceived();
		}
		/// <summary>The TLS channel has no more input; an error replaces the clean end.</summary>
		internal void OnChannelClosed(ErrorCodeException error) {
			lock (SyncRoot) {
				if (error != null && closeError == null)
					closeError = error;
				eof = true;
				ProcessReceived();
			}
		}
		/// <summary>Closes the connection and tells the owner; quiet skips the owner.</summary>
		protected void CloseAndNotify(bool graceful, bool quiet) {
			ErrorCodeException error = closeError;
			closeError = null;
			bool open = socket != null;
			if (open && !quiet)
				Owner.OnClosing(error);
			CloseChannel(graceful && open);
			DisconnectSocket();
			eof = false;
			if (!quiet)
				Owner.OnConnectFailed(error);
			DictionaryUtil.PulseAll(SyncRoot);
		}
		void CloseChannel(bool graceful) {
			TlsConnectionBase channel = secureChannel;
			secureChannel = null;
			handshakeComplete = false;
			if (channel != null)
				channel.Close(graceful && socket != null);
		}
		/// <summary>The socket is connected: the owner starts its proxy or TLS handshake or reports the connection.</summary>
		protected void OnSocketConnected() {
			Owner.OnConnected(null);
		}
		protected void ReportConnectFailure(ErrorCodeException error) {
			Owner.OnConnected(error ?? new ErrorCodeException(32000, "Could not establish connection."));
		}
		protected void CloseQuietly() {
			CloseChannel(false);
			DisconnectSocket();
		}
		protected bool HasSocket() {
			return socket != null;
		}
		protected bool IsSocketConnected() {
			return socket != null && socket.Connected;
		}
		protected void RecordCloseError(ErrorCodeException error) {
			if (closeError == null)
				closeError = error;
		}
		/// <summary>Binding from the privileged ports 512-999 is not asked for: no setting of these classes turns it on.</summary>
		protected bool UsePrivilegedPort() {
			return false;
		}
		/// <summary>The socket can take data again.</summary>
		protected void OnWritable() {
			Owner.TryFinishConnect();
		}
		/// <summary>A send failed and the socket was closed.</summary>
		protected void OnSendFailed(ErrorCodeException error) {
			CloseChannel(false);
			Owner.OnClosing(error);
			Owner.OnConnectFailed(error);
		}
		/// <summary>A send would block: not ready to send until the socket is writable.</summary>
		protected void OnSendWouldBlock() {
			Owner.ClearReadyToSend();
		}
		protected void ReportDataOut(int count, byte[] data) {
			Owner.NotifyRawData(2, data);
		}
		/// <summary>With MaxTransferRate set, waits until this second's byte budget allows another send.</summary>
		protected void ThrottleSend() {
			if (maxTransferRate <= 0)
				return;
			for (; ; ) {
				long now = SystemClock.CurrentTimeMillis();
				if (now - rateWindowStart >= 1000) {
					rateWindowStart = now;
					rateWindowBytes = totalBytesSent;
				}
				if (totalBytesSent - rateWindowBytes < maxTransferRate)
					return;
				DictionaryUtil.Wait(SyncRoot, (int)Math.Max(1, rateWindowStart + 1000 - now));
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
			DictionaryUtil.PulseAll(owner.SyncRoot);
		}
		public void QueueLog(string message) {
			Add(() => owner.LogInfo(message));
		}
		public void QueueCertificate(byte[] certData, string subject, string issuer, string status, bool[] accept) {
			Add(() => owner.ValidateServerCertificate(certData, subject, issuer, status, accept));
		}
		public void QueueConnectResult(ErrorCodeException error) {
			Add(() => owner.NotifyConnectResult(error));
		}
		public void QueueDisconnected(ErrorCodeException error) {
			Add(() => owner.NotifyDisconnected(error));
		}
		public void QueueSslHandshakeDone(ErrorCodeException error) {
			Add(() => owner.OnSslHandshakeDone(error));
		}
		public void QueueStatus(string message, ErrorCodeException error) {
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
					DictionaryUtil.PulseAll(owner.SyncRoot);
				}
			}
		}
		public bool IsDone() {
			lock (queue)
				return queue.Count == 0;
		}
	}
}
