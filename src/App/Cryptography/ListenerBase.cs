/*
 * Manages a TCP listening socket for a connection object, exposing its options and local host and
 * port, and refusing host or port changes while listening. SetListening(true) checks the SSL
 * certificate when one is needed, resolves the bind address and creates and configures the socket.
 * It then binds, trying alternate ports on failure, starts AcceptLoop on a new thread and waits
 * until that thread raises the listening flag. AcceptLoop hands each accepted socket to
 * TryAcceptConnection under SyncRoot. Shutdown clears the flag, closes the socket and waits for
 * the accept thread to clear listenerThread; these three fields are shared between threads through
 * SyncRoot.
 */
using System;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;

namespace App.Cryptography {
#region ListenerBase class

	internal abstract partial class ListenerBase : ProxiedSocket {

#region Public Methods

		/// <summary>
		/// Option names are matched in order, and any name not handled here goes to the base class.
		/// Get requests return the value as text and set requests return an empty string.
		/// ServerSocketHandle is read-only here, because a set request for it fails the combined
		/// test and also reaches the base class.
		/// </summary>
		protected internal override string ApplyOption(ConfigRequest setting) {
			string returnValue;
			if (setting.NameEquals("BindExclusively")) {
				if (setting.IsGetRequest()) {
					// Concatenating a bool gives "True" or "False" from bool.ToString, unlike the
					// lowercase strings that ShareLocalPort returns.
					returnValue = ""+GetExclusiveAddress();
				} else {
					this.SetExclusiveAddress(setting.ParseBool());
					returnValue = "";
				}
			} else if (setting.NameEquals("ShareLocalPort")) {
				if (setting.IsGetRequest()) {
					returnValue = GetExclusiveAddress() ? "false" : "true"; // 'bind exclusively' and 'share address' properties
																		  // work in opposite directions.
				} else {
					this.SetExclusiveAddress(!setting.ParseBool());
					returnValue = "";
				}
			} else if (setting.NameEquals("ServerSocketHandle") && setting.IsGetRequest()) {
				// Empty when there is no socket or its handle is zero, otherwise the handle's
				// numeric value as text.
				returnValue = listenSocket != null && listenSocket.Handle != System.IntPtr.Zero ? listenSocket.Handle.ToString() : "";
			} else if (setting.NameEquals("UseBackgroundThread")) {
				if (setting.IsGetRequest()) {
					returnValue = ""+useBackgroundThread;
				} else {
					useBackgroundThread = setting.ParseBool();
					returnValue = "";
				}
			} else {
				returnValue = base.ApplyOption(setting);
			}
			return returnValue;
		}

		public override void SetLocalPort( int newLocalPort) {
			// Monitor.Enter sets locked only once the lock is taken, so the finally releases
			// SyncRoot only if it was acquired; every accessor here uses the same object that
			// Shutdown and AcceptLoop lock.
			bool locked = false;
			object syncRoot = ((ConnectionBase)this).SyncRoot;
			try {
#pragma warning disable 0618
				System.Threading.Monitor.Enter(syncRoot, ref locked);
#pragma warning restore 0618
				// The port is fixed once bound; the check and the change happen under the lock SyncRoot.
				if (listening) {
					throw new ErrorCodeException(106, "Cannot change LocalPort when Listening is true.");
				}
				base.SetLocalPort(newLocalPort);
			} finally {
				if (locked) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public override void SetLocalHost(string newLocalHost) {
			bool locked = false;
			object syncRoot = ((ConnectionBase)this).SyncRoot;
			try {
#pragma warning disable 0618
				System.Threading.Monitor.Enter(syncRoot, ref locked);
#pragma warning restore 0618
				if (listening) {
					throw new ErrorCodeException(107, "Cannot change LocalHost when Listening is true.");
				}
				// The raw value is kept for GetLocalHost, while the socket layer gets the
				// normalized form.
				localHost = newLocalHost;
				socket.SetLocalHost(PacketUtil.Normalize(newLocalHost));
			} finally {
				if (locked) {
					System.Threading.Monitor.Exit(syncRoot);
				}
			}
		}

		public override int GetLocalPort() {
			bool locked = false;
			int returnValue;
			object syncRoot = ((ConnectionBase)this).SyncRoot;
			try {
#pragma warning disable 0618
				System.Threading.Monitor.Enter(syncRoot, ref locked);
#pragma warning restore 0618
				// While listening, the port is read from the bound socket rather than from the
				// configured value.
				returnValue = listening ? DictionaryUtil.GetLocalPort(listenSocket) : base.GetLocalPort();
			} finally {
				if (locked) {
#pragma warning disable 0618
					System.Threading.Monitor.Exit(syncRoot);
#pragma warning restore 0618
				}
			}
			return returnValue;
		}

		public override string GetLocalHost() {
			string returnValue;
			object syncRoot = ((ConnectionBase)this).SyncRoot;
			bool locked = false;
			try {
#pragma warning disable 0618
				System.Threading.Monitor.Enter(syncRoot, ref locked);
#pragma warning restore 0618
				if (listening) {
					returnValue = DictionaryUtil.GetLocalHost(listenSocket);
				} else {
					// When not listening the fallback order is the configured host, then
					// GetDefaultHost if useDefaultHostName is set, else an empty string.
					if (localHost != null && localHost.Length > 0) {
						returnValue = localHost;
					} else {
						if (useDefaultHostName) {
							returnValue = GetDefaultHost();
						} else {
							returnValue = "";
						}
					}
				}
			} finally {
				if (locked) {
#pragma warning disable 0618
					System.Threading.Monitor.Exit(syncRoot);
#pragma warning restore 0618
				}
			}
			return returnValue;
		}

		protected internal virtual string GetDefaultHost() {
			return DictionaryUtil.GetHostName();
		}

		/// <summary>
		/// Only stored; the value takes effect on the socket created by the next
		/// SetListening(true).
		/// </summary>
		public void SetExclusiveAddress(bool value) {
			exclusiveAddress = value;
		}

		public bool GetExclusiveAddress() {
			return exclusiveAddress;
		}

		public bool IsListening() {
			return listening;
		}

		/// <summary>
		/// Passing true while already listening stops the current listener and binds again from
		/// scratch.
		/// </summary>
		public virtual void SetListening(bool serve) {
			String sslError;
			if (serve) {
				if (listening) {
					StopListening();
				}
				ResolveSslStartMode();
				// A certificate is required only when GetSslStartMode is 0 or 1.
				if (GetSslStartMode() == 1 || GetSslStartMode() == 0) {
					if (GetServerCertificate() == null) {
						sslError = "A valid certificate is required before the server can be activated.";
						throw new ErrorCodeException(282, sslError);
					}
					ProxiedSocket.ValidateCipherSuites(((ConnectionBase)this).UsesInternalSecurityApi(), GetSslAlgorithms());
				}
				IPAddress localAddr = null;
				// The listener was stopped above, so these return the configured host (or default
				// host) and port, not those of a bound socket.
				String localHost = GetLocalHost();
				int localPort = GetLocalPort();
				Exception previousError = null;
				try {
					// GetUseIPv6 selects IPv6 over IPv4 for the wildcard address and for the
					// family preferred among DNS results. A literal host address overrides both.
					localAddr = (GetUseIPv6() ? IPAddress.IPv6Any : IPAddress.Any);
					if (localHost.Length > 0) {
						// On failure TryParse sets localAddr to null, so a host name gets its
						// address only from DNS. If DNS returns no addresses, localAddr stays
						// null, and creating the socket throws and is caught below.
						bool isLiteral = IPAddress.TryParse(localHost.Trim(), out localAddr);
						// this may cause a long timeout if the host name doesn't work...
						IPHostEntry bindHost = isLiteral ? null : Dns.GetHostEntry(localHost);
						if (bindHost != null && bindHost.AddressList.Length > 0) {
							localAddr = bindHost.AddressList[0];
							for (int i = 0; i < bindHost.AddressList.Length; i++) {
								if (bindHost.AddressList[i].AddressFamily == (GetUseIPv6() ? System.Net.Sockets.AddressFamily.InterNetworkV6 : System.Net.Sockets.AddressFamily.InterNetwork)) {
									localAddr = bindHost.AddressList[i];
									break;
								}
							}
						}
					}
					listenSocket = new Socket(localAddr.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
				} catch (Exception exc) {
					listenSocket = null;
					previousError = exc;
				}
				// Without a host name, retry with the platform's default local address.
				try {
					// The fallback also requires allowDefaultHost; its failure replaces any
					// earlier error as the one reported.
					if (listenSocket == null && (localHost == null || localHost.Length == 0) && allowDefaultHost) {
						localAddr = LocalAddressProvider.GetDefaultAddress();
						listenSocket = new Socket(localAddr.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
					}
				} catch (Exception exc) {
					listenSocket = null;
					previousError = exc;
				}
				if (this.listenSocket == null) {
					sslError = "Could not create server socket";
					if (previousError != null) {
						sslError += ": " + ErrorCodeException.MessageOf(previousError);
					} else {
						sslError += ".";
					}
					// The socket error code is used when the last failure was a SocketException,
					// otherwise 0.
					throw new ErrorCodeException((previousError is System.Net.Sockets.SocketException ? ErrorCodeException.GetSocketErrorCode(previousError) : 0), sslError);
				}
				try {
					try {
						// Dual-stack is enabled only for an IPv6 address when GetIPVersion()
						// returns 2; failures here are ignored and the socket stays as created.
						if (localAddr.AddressFamily == AddressFamily.InterNetworkV6 &&
							GetIPVersion() == 2) {
							this.listenSocket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
						}
					} catch (Exception ex) {
					}
					try {
						// ExclusiveAddressUse is set only when the Mono runtime type cannot be
						// found.
						if (System.Type.GetType("Mono.Runtime", false) == null) {
							this.listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, exclusiveAddress ? 1 : 0);
						}
					} catch (System.TypeLoadException tle) {
					}
					// ReuseAddress is read back and changed only if it disagrees with
					// exclusiveAddress: exclusive means reuse off, shared means reuse on.
					int useReuseAddr = (int)this.listenSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress);
					if ((useReuseAddr != 1) != exclusiveAddress) {
						this.listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, !exclusiveAddress ? 1 : 0);
					}
				} catch (Exception exc) {
					listenSocket = null;
					sslError = "Could not configure server socket: " + ErrorCodeException.MessageOf(exc);
					throw new ErrorCodeException((exc is System.Net.Sockets.SocketException ? ErrorCodeException.GetSocketErrorCode(exc) : 0), sslError);
				}
				if (alternatePorts != null && alternatePorts.Length > 0) {
					// With alternate ports configured, the first bind attempt uses the port NextAlternatePort
					// picks from the list, not the configured LocalPort.
					this.localPort = NextAlternatePort(alternatePorts, this.localPort);
					localPort = this.localPort;
				}
				// Records the first port tried, so the loop can tell when the alternates have
				// wrapped around to it.
				int lastLocalPort = this.localPort;
				while (true) {
					try {
						this.listenSocket.Bind(new IPEndPoint(localAddr, localPort));
						// A backlog of 0 means the default of 50 pending connections.
						this.listenSocket.Listen(backlog == 0 ? 50 : backlog);
						this.localPort = localPort;
					} catch (Exception exc) {
						int errorCode = ErrorCodeException.GetSocketErrorCode(exc);
						sslError = "Could not bind server socket: " + ErrorCodeException.MessageOf(exc);
						// The next port comes from NextAlternatePort over alternatePorts; -1 means none are left,
						// and the bind error is then thrown.
						if (alternatePorts == null || !(alternatePorts.Length > 0) || (this.localPort = NextAlternatePort(alternatePorts, this.localPort)) == -1) {
							this.listenSocket = null;
							throw new ErrorCodeException(errorCode, sslError);
						} else {
							// If NextAlternatePort hands back the port it started from, every alternate has been
							// tried, so the loop ends with the last bind error.
							if (this.localPort == lastLocalPort) { // Tracked so that we dont loop infinitely.
								this.listenSocket = null;
								throw new ErrorCodeException(errorCode, sslError);
							}
							localPort = this.localPort;
							// Each port that fails to bind is reported through OnError before the
							// next one is tried.
							OnError(errorCode, sslError);
							continue;
						}
					}
					break;
				}
				try {
					// Only AcceptLoop sets the flag that the wait below polls, and it does so as
					// its first step.
					listenerThread = new Thread(new ThreadStart(AcceptLoop));
					this.listenerThread.IsBackground = useBackgroundThread;
					this.listenerThread.Start();
					// Wait until the listener thread has started.
					while (!listening) {
						WaitForTimeout(1);
					}
				} catch (ErrorCodeException) {
					StopListening();
					throw;
				}
			} else {
				if (listening) {
					StopListening();
				}
			}
		}

		protected internal void StopListening() {
			Shutdown(true); // stopping the server waits for cleanup to finish.
		}

		/// <summary>
		/// Returns at once when neither the listening flag nor an accept thread is present, so
		/// repeated calls do nothing. Closing the socket interrupts the blocking Accept, and
		/// AcceptLoop then finds listening false.
		/// </summary>
		protected internal virtual void Shutdown(bool waitForThreadPoolCleanup) {
			bool locked = false;
			object syncRoot = ((ConnectionBase)this).SyncRoot;
			try {
#pragma warning disable 0618
				System.Threading.Monitor.Enter(syncRoot, ref locked);
#pragma warning restore 0618
				if (!listening && listenerThread == null) {
					return;
				}
				listening = false;
				if (listenSocket != null) {
					try {
						this.listenSocket.Close();
					} catch (IOException exc) {
					}
				}
				DictionaryUtil.PulseAll(((ConnectionBase)this).SyncRoot);
				if (waitForThreadPoolCleanup && listenerThread != Thread.CurrentThread) {
					// The accept thread clears listenerThread when it exits; waiting here while
					// holding SyncRoot relies on DictionaryUtil.Wait releasing it, otherwise the thread could
					// never take the lock. A handler on the accept thread does not wait for itself:
					// the accept loop clears its state once the handler returns.
					while (listenerThread != null) {
						DictionaryUtil.Wait(((ConnectionBase)this).SyncRoot, 20);
					}
				}
			} finally {
				if (locked) {
#pragma warning disable 0618
					System.Threading.Monitor.Exit(syncRoot);
#pragma warning restore 0618
				}
			}
		}

		/// <summary>
		/// Runs on the listener thread; setting listening to true first releases the wait in
		/// SetListening.
		/// </summary>
		protected internal virtual void AcceptLoop() {
			listening = true;
			while (listening) {
				Socket tempSocket;
				string errorMessage;
				bool locked = false;
				object this2 = ((ConnectionBase)this).SyncRoot;
				bool lckd2 = false;
				try {
#pragma warning disable 0618
					System.Threading.Monitor.Enter(this2, ref lckd2);
#pragma warning restore 0618
					// Rechecked under the lock so that a Shutdown between iterations ends the loop
					// before another Accept.
					if (!listening) {
						break;
					}
				} finally {
					if (lckd2) {
#pragma warning disable 0618
						System.Threading.Monitor.Exit(this2);
#pragma warning restore 0618
					}
				}
				try {
					// Accept blocks outside the lock, so Shutdown can take SyncRoot and close the
					// socket in the meantime.
					tempSocket = this.listenSocket.Accept();
					try {
#pragma warning disable 0618
						System.Threading.Monitor.Enter(this2, ref locked);
#pragma warning restore 0618
						// A connection over capacity is reported and closed at once, without
						// reaching TryAcceptConnection.
						if (!HasCapacity()) {
							OnError(0, "Out of connection slots.");
							try {
								tempSocket.Shutdown(SocketShutdown.Both);
							} catch (Exception exc) {
							}
							try {
								tempSocket.Close();
							} catch (Exception exc) {
							}
						} else {
							try {
								if (!TryAcceptConnection(tempSocket)) {
									try {
										tempSocket.Shutdown(SocketShutdown.Both);
									} catch (Exception exc) {
									}
									try {
										tempSocket.Close();
									} catch (Exception exc) {
									}
								}
								// Handles a stop requested during TryAcceptConnection: the state
								// is cleared and waiters are woken while the lock is still held.
								if (!listening) {
									listenSocket = null;
									listenerThread = null;
									DictionaryUtil.PulseAll(((ConnectionBase)this).SyncRoot);
									return;
								}
							} catch (Exception exc) {
								// A failure in TryAcceptConnection closes the socket, is reported
								// and stored, and the loop goes on accepting.
								try {
									tempSocket.Shutdown(SocketShutdown.Both);
								} catch (Exception exc2) {
								}
								try {
									tempSocket.Close();
								} catch (Exception exc2) {
								}
								errorMessage = "Listening error: " + ErrorCodeException.MessageOf(exc);
								OnError(0, errorMessage);
								SetLastError(exc);
							}
						}
					} finally {
						if (locked) {
#pragma warning disable 0618
							System.Threading.Monitor.Exit(this2);
#pragma warning restore 0618
						}
					}
				} catch (System.Net.Sockets.SocketException) {
				} catch (System.IO.IOException) {
				} catch (Exception exc) {
					// Socket and IO errors from Accept, such as those after Shutdown closes the
					// socket, are ignored, and the while condition then ends the loop; any other
					// error is reported.
					OnError(0, ErrorCodeException.MessageOf(exc));
				}
			}
			bool l3 = false;
			object this3 = ((ConnectionBase)this).SyncRoot;
			try {
#pragma warning disable 0618
				System.Threading.Monitor.Enter(this3, ref l3);
#pragma warning restore 0618
				// Clearing listenSocket and pulsing wakes a Shutdown waiting on SyncRoot, which
				// keeps waiting until listenerThread is null.
				listenSocket = null;
				DictionaryUtil.PulseAll(((ConnectionBase)this).SyncRoot);
			} finally {
				if (l3) {
#pragma warning disable 0618
					System.Threading.Monitor.Exit(this3);
#pragma warning restore 0618
				}
			}
			listenerThread = null;
		}
#endregion

	}

#endregion

}
