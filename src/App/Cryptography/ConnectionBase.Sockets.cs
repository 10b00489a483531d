// Socket members of ConnectionBase (shared lock, deadlines, last error, TLS provider flags, platform probes) and ServerContext.
using System;
using System.Threading;

namespace App.Cryptography {
	abstract partial class ConnectionBase : IDisposable {
		public static readonly byte[] EmptyBytes = new byte[0];
		public static readonly byte[] CrLf = { 13, 10 };
		/// <summary>The LF that ends each line of an HTTP proxy reply; the CR before it stays in the line.</summary>
		public static readonly byte[] HeaderTerminator = { 10 };
		/// <summary>False after SSLProvider "Internal": then every component uses the internal TLS provider.</summary>
		public static bool UsePlatformSecurity = true;
		/// <summary>Extra cipher-suite names (an IDictionary of name to id) that CipherSuite.Find also accepts.</summary>
		public static object CipherConfig;
		public const int MillisecondsPerSecond = 1000;

		object syncRoot;
		string cultureName = Thread.CurrentThread.CurrentCulture.Name, uiCultureName = Thread.CurrentThread.CurrentUICulture.Name;
		/// <summary>Thread that receives events; null raises them on the thread that causes them.</summary>
		public object EventThread;
		/// <summary>Seconds for blocking operations (0 = none), seconds of allowed idleness, TLS provider bits (1 and 8 = internal, 2 = TLS 1.3).</summary>
		public int Timeout, IdleTimeout, Options;
		public long Deadline, LastActivity;
		public bool KeepDeadline, TimedOut, IsDisposed;
		public ErrorCodeException LastError;
		/// <summary>Error of an asynchronous host lookup, raised by the next DoEvents.</summary>
		protected internal ErrorCodeException LookupError;
		int platformFlags;

		public static bool IsWindowsNT() {
			return Environment.OSVersion.Platform == PlatformID.Win32NT;
		}
		public static bool IsMono() {
			return Type.GetType("Mono.Runtime") != null;
		}
		public static bool IsMacOS() {
			return Environment.OSVersion.Platform == PlatformID.MacOSX || System.IO.Directory.Exists("/System/Library/CoreServices");
		}
		/// <summary>The platform TLS provider is the runtime's SslStream, present everywhere.</summary>
		public static bool IsPlatformApiAvailable() {
			return true;
		}

		public object SyncRoot {
			get { return syncRoot ?? (syncRoot = this); }
		}
		protected void InitContext(object context) {
			syncRoot = context ?? this;
		}
		public virtual void AttachContext(object context) {
			if (context != null)
				syncRoot = context;
		}
		public string GetCultureName() {
			return cultureName;
		}
		public string GetUICultureName() {
			return uiCultureName;
		}
		public int GetTimeout() {
			return Timeout;
		}
		/// <summary>Sets Timeout in seconds.</summary>
		public virtual void OnBytesSent(int value) {
			Timeout = value;
		}
		public ErrorCodeException GetLastError() {
			return LastError;
		}
		public void SetLastError(Exception error) {
			LastError = error == null ? null : error as ErrorCodeException ?? new ErrorCodeException(error);
		}
		public void ClearLastError() {
			LastError = null;
		}
		public bool GetFireFromMainThread() {
			return EventThread != null;
		}
		/// <summary>On: events are queued and raised on the calling thread while it waits in this component.</summary>
		public void SetFireFromMainThread(bool value) {
			EventThread = value ? DictionaryUtil.CurrentThread() : null;
		}
		public bool UsesInternalSecurityApi() {
			return !UsePlatformSecurity || (Options & 9) != 0;
		}
		public void SetUseInternalSecurityApi(bool value) {
			Options = value ? Options | 1 : Options & ~1;
		}
		public void SetPlatformFlags(int flags) {
			platformFlags = flags;
		}
		/// <summary>Starts the deadline of a blocking operation: now plus Timeout seconds, none when Timeout is 0.</summary>
		public void StartTimeout() {
			Deadline = Timeout > 0 ? SystemClock.CurrentTimeMillis() + Timeout * (long)MillisecondsPerSecond : 0;
			TimedOut = false;
		}
		internal virtual void ResetConnectPhase() {
			StartTimeout();
		}
		public void StopTimer() {
			Deadline = 0;
		}
		public void MarkActivity() {
			LastActivity = SystemClock.CurrentTimeMillis();
		}
		internal void RecordBytesSent(int bytes) {
			MarkActivity();
		}
		internal void RecordData(int direction, byte[] data, int offset, int count) {
			MarkActivity();
		}
		/// <summary>Waits on the shared lock up to milliseconds (released meanwhile); error 301 once the deadline or the wait itself has run out.</summary>
		internal virtual void WaitForTimeout(int milliseconds) {
			if (Deadline != 0) {
				long left = Deadline - SystemClock.CurrentTimeMillis();
				if (left < milliseconds)
					milliseconds = (int)left;
			}
			if (milliseconds <= 0) {
				TimedOut = true;
				throw new ErrorCodeException(301, "Timeout.");
			}
			lock (SyncRoot)
				Monitor.Wait(SyncRoot, milliseconds);
		}
		/// <summary>Waits up to milliseconds, then raises a failed host lookup.</summary>
		internal void WaitThenRaiseLookupError(int milliseconds) {
			WaitForTimeout(milliseconds);
			ErrorCodeException error = LookupError;
			if (error != null) {
				LookupError = null;
				throw error;
			}
		}
		/// <summary>Waits a moment for the other threads, then raises a failed host lookup or an error recorded meanwhile.</summary>
		public void DoEvents() {
			ErrorCodeException before = LastError;
			WaitThenRaiseLookupError(20);
			if (LastError != null && LastError != before)
				throw LastError;
		}
		/// <summary>Runs after a timed operation ends.</summary>
		internal virtual void OnDisconnected() {
			TimedOut = false;
		}
		public void HandleClose(ErrorCodeException error) {
			if (error != null)
				SetLastError(error);
		}
		public virtual void CloseInternal() {
			ReleaseResources();
		}
		public void ReleaseResources() {
			ReleaseReferences(false);
		}
		public void Dispose() {
			if (IsDisposed)
				return;
			ReleaseReferences(true);
			IsDisposed = true;
		}
	}

	/// <summary>Base of the socket components: the context object passed in is the lock they share with their transport.</summary>
	abstract partial class ServerContext : ConnectionBase {
		protected ServerContext(object context) : base(context) {
			InitContext(context);
		}
		/// <summary>Path of a file the connection reads while connecting; none at this level.</summary>
		internal string GetConnectFilePath() {
			return "";
		}
	}
}
