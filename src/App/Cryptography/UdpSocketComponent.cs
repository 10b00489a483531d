/*
 * Provides a UDP datagram endpoint on top of ServerContext. It stores socket settings such as
 * buffers, TTL, type of service, QoS, address reuse, broadcast and IP version, and ApplyOption
 * exposes them as named get/set options. SetActive(true) opens and binds the socket and keeps one
 * asynchronous receive outstanding, whose completion copies each datagram to OnDataReceived and
 * then posts the next receive. SendBytes resolves the remote end point lazily; when a send would
 * block, it queues WaitUntilWritable to poll until writable and call OnSendReady. Host names
 * resolve through asynchronous DNS while the caller waits under SyncRoot, and resolveRequestId
 * tags each lookup so results from superseded lookups are ignored.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading;
using System.Net.Sockets;

namespace App.Cryptography
{
	internal class UdpSocketComponent : ServerContext
	{
		#region AsyncCallbacks

		/// <summary>
		/// The constructor creates these delegates once, and every DNS lookup, receive and
		/// send-wait reuses them.
		/// </summary>
		private AsyncCallback localHostResolvedCallback = null;
		private AsyncCallback remoteHostResolvedCallback = null;
		private AsyncCallback receiveCallback = null;
		private WaitCallback sendReadyCallback = null;

		#endregion

		#region Status Members

		/// <summary>
		/// Length in bytes of each receive; OpenSocket allocates receiveBuffer with this size, and
		/// SetMaxPacketSize refuses changes while active.
		/// </summary>
		private int maxPacketSize = 4096;
		/// <summary>
		/// OpenSocket replaces this with a buffer of maxPacketSize bytes; the initial 4096 matches
		/// the default size.
		/// </summary>
		private byte[] receiveBuffer = new byte[4096];
		private string remoteHost = "";
		/// <summary>
		/// Keeps the host text exactly as last passed to SetRemoteHostInternal, while remoteHost is
		/// overwritten with the resolved address text after a DNS lookup.
		/// </summary>
		private string lastRemoteHost = "";
		private int remotePort = 0;
		private string localHost = "";
		private int localPort = 0;
		private bool active = false;
		/// <summary>
		/// The default comes from the framework generation reported by NtlmProviderBase: 65536
		/// below 6, otherwise 0. ApplySocketOptions only pushes values above 2048, so 0 leaves the
		/// system buffer size in place.
		/// </summary>
		private int inBufferSize = ((NtlmProviderBase.GetFrameworkGeneration() < 6) ? 65536 : 0);
		private int outBufferSize = ((NtlmProviderBase.GetFrameworkGeneration() < 6) ? 65536 : 0);
		private bool eventsEnabled = true;
		private bool connectOnBind = false;
		private bool dontRoute = false;
		protected bool useIPv6 = false;
		/// <summary>
		/// 0 means IPv4 and 1 means IPv6; 2 lets the family follow whatever local or remote address
		/// is parsed or resolved, as set through the UseIPv6 option.
		/// </summary>
		protected int ipVersionSetting = 0;
		/// <summary>
		/// Gates SendBytes. It is cleared during a send and after a would-block result, and set
		/// again when the send finishes or WaitUntilWritable finds the socket writable.
		/// </summary>
		private bool readyToSend = false;
		protected int timeToLive = 0;
		private bool reuseAddress = false;
		protected bool dontFragment = false;
		protected int typeOfService = 0;
		protected short qosTrafficType = 0;
		protected int qosDscpValue = 0;
		/// <summary>
		/// ReleaseReferences frees this native QoS handle on Windows NT when it is non-zero.
		/// </summary>
		protected IntPtr nativeHandle = IntPtr.Zero;
		protected int pendingFlags = 0;
		protected bool useIcmpV6 = false;
		protected int LogLevel = 1;

		/// <summary>
		/// Incremented on each local or remote host change. Its value is passed as the DNS async
		/// state, so the resolve callbacks apply only the result of the latest request.
		/// </summary>
		private int resolveRequestId = 0;

		#endregion

		#region Network Members

		protected Socket ActiveSocket = null;
		protected IPAddress LocalAddress = null;
		protected EndPoint LocalEndPoint = null;
		protected IPAddress RemoteAddress = null;
		protected EndPoint RemoteEndPoint = null;
		/// <summary>
		/// The receive calls fill this with the sender of the latest datagram; BeginReceive resets
		/// it to an any-address end point with port 0 before each receive.
		/// </summary>
		protected EndPoint ReceiveEndPoint = null;
		private IPAddress destinationAddress = null;
		/// <summary>
		/// AddressFamily.Unknown is -1, and GetAddressFamily uses this field only when it is
		/// non-negative, so by default the family follows useIPv6.
		/// </summary>
		private AddressFamily addressFamily = AddressFamily.Unknown;
		private bool capturePacketInfo = false;
		/// <summary>
		/// When true, SetRemoteHost only stores the text, and the lookup runs in
		/// ResolveRemoteEndPoint at the first send or connect.
		/// </summary>
		protected bool delayHostResolution = false;

		#endregion


		#region Constructors

		/// <summary>
		/// Binds the four callbacks; all other fields keep their initializers.
		/// </summary>
		internal UdpSocketComponent(object owner) : base(owner)
		{
			localHostResolvedCallback = new AsyncCallback(OnLocalHostResolved);
			remoteHostResolvedCallback = new AsyncCallback(OnRemoteHostResolved);
			receiveCallback = new AsyncCallback(OnReceiveComplete);
			sendReadyCallback = new WaitCallback(WaitUntilWritable);
		}


		public virtual void Reinitialize()
		{
			ResetState();
		}


		/// <summary>
		/// Restores the construction defaults. lastRemoteHost, ipVersionSetting, dontFragment,
		/// useIcmpV6, delayHostResolution and LogLevel are not touched and keep their current
		/// values.
		/// </summary>
		protected internal virtual void ResetState()
		{
			maxPacketSize = 4096;
			receiveBuffer = new byte[4096];
			remoteHost = "";
			remotePort = 0;
			localHost = "";
			localPort = 0;
			active = false;
			inBufferSize = ((NtlmProviderBase.GetFrameworkGeneration() < 6) ? 65536 : 0);
			outBufferSize = ((NtlmProviderBase.GetFrameworkGeneration() < 6) ? 65536 : 0);
			eventsEnabled = true;
			connectOnBind = false;
			dontRoute = false;
			useIPv6 = false;
			readyToSend = false;
			timeToLive = 0;
			reuseAddress = false;
			typeOfService = 0;
			qosTrafficType = 0;
			qosDscpValue = 0;
			nativeHandle = IntPtr.Zero;
			pendingFlags = 0;
			resolveRequestId = 0;
			ActiveSocket = null;
			LocalAddress = null;
			LocalEndPoint = null;
			RemoteAddress = null;
			RemoteEndPoint = null;
			ReceiveEndPoint = null;
			destinationAddress = null;
			addressFamily = AddressFamily.Unknown;
			capturePacketInfo = false;
		}
		
		#endregion


		#region Class Methods

		/// <summary>
		/// Runs the base release first, then frees the native QoS handle, but only on Windows NT
		/// and only when one is held; the handle is passed by reference.
		/// </summary>
		public override void ReleaseReferences(bool active)
		{
			base.ReleaseReferences(active);
			if (ConnectionBase.IsWindowsNT() && nativeHandle != IntPtr.Zero)
			{
				QosHelper.ReleaseQosHandle(ref nativeHandle);
			}
		}


		/// <summary>
		/// Dispatches one named option. For each recognized name, a get request returns the current
		/// value as text, and a set request parses and applies the value and returns an empty
		/// string. Any other name goes to the base class.
		/// </summary>
		protected internal override string ApplyOption(ConfigRequest configProp)
		{
			string result;
			// MaxPacketSize and MaxMessageSize are two names for the same setting.
			if (configProp.NameEquals("MaxPacketSize") || configProp.NameEquals("MaxMessageSize"))
			{
				if (!configProp.IsGetRequest())
				{
					SetMaxPacketSize(configProp.ParseInt());
					result = "";
				}
				else
				{
					result = GetMaxPacketSize().ToString();
				}
			}
			else if (configProp.NameEquals("InBufferSize"))
			{
				if (!configProp.IsGetRequest())
				{
					SetInBufferSize(configProp.ParseInt());
					result = "";
				}
				else
				{
					result = GetInBufferSize().ToString();
				}
			}
			else if (configProp.NameEquals("OutBufferSize"))
			{
				if (!configProp.IsGetRequest())
				{
					SetOutBufferSize(configProp.ParseInt());
					result = "";
				}
				else
				{
					result = GetOutBufferSize().ToString();
				}
			}
			else if (configProp.NameEquals("AbsoluteTimeout"))
			{
				if (!configProp.IsGetRequest())
				{
					SetAbsoluteTimeout(configProp.ParseBool());
					result = "";
				}
				else
				{
					result = GetAbsoluteTimeout().ToString();
				}
			}
			else if (configProp.NameEquals("TimeToLive"))
			{
				if (!configProp.IsGetRequest())
				{
					SetTimeToLive(configProp.ParseInt());
					result = "";
				}
				else
				{
					result = GetTimeToLive().ToString();
				}
			}
			else if (configProp.NameEquals("QOSFlags"))
			{
				if (!configProp.IsGetRequest())
				{
					SetQosFlags(configProp.ParseInt());
					result = "";
				}
				else
				{
					// QOSFlags is written through SetQosFlags but read through GetTypeOfService,
					// since both use the typeOfService field.
					result = GetTypeOfService().ToString();
				}
			}
			else if (configProp.NameEquals("ShareLocalPort"))
			{
				if (!configProp.IsGetRequest())
				{
					SetReuseAllowed(configProp.ParseBool());
					result = "";
				}
				else
				{
					result = IsReuseAllowed().ToString();
				}
			}
			else if (configProp.NameEquals("SocketHandle"))
			{
				if (!configProp.IsGetRequest())
				{
					SetSocket(configProp.GetValueText());
					result = "";
				}
				else
				{
					// string.Concat of the socket object yields its ToString text, or an empty
					// string when no socket is held.
					result = string.Concat(GetSocket());
				}
			}
			else if (configProp.NameEquals("UseIPv6"))
			{
				if (configProp.IsGetRequest())
				{
					result = useIPv6.ToString();
				}
				else
				{
					// The value "2" selects automatic family: useIPv6 is turned on provisionally,
					// and ipVersionSetting 2 lets later address parsing or DNS results switch it
					// to match the address. Any other value is parsed as a boolean, giving setting
					// 1 or 0.
					if (configProp.GetValueText().Trim().Equals(2.ToString()))
					{
						useIPv6 = true;
						ipVersionSetting = 2;
					}
					else
					{
						useIPv6 = configProp.ParseBool();
						ipVersionSetting = (useIPv6 ? 1 : 0);
					}
					result = "";
				}
			}
			else if (configProp.NameEquals("QOSTrafficType"))
			{
				if (configProp.IsGetRequest())
				{
					result = qosTrafficType.ToString();
				}
				else
				{
					// On systems other than Windows NT, setting QOSTrafficType or QOSDSCPValue
					// fails with error 702; reading the value still works.
					if (!ConnectionBase.IsWindowsNT())
					{
						throw new ErrorCodeException(702, "QOSTrafficType is not supported on this operating system.");
					}
					// Names map to 0 through 5 in the order listed and are compared ignoring case.
					// Any other text is parsed as a number, so "Voice" and "4" store the same
					// value.
					if (PacketUtil.SameIgnoreCase(configProp.GetValueText(), "BestEffort"))
					{
						qosTrafficType = 0;
					}
					else if (PacketUtil.SameIgnoreCase(configProp.GetValueText(), "Background"))
					{
						qosTrafficType = 1;
					}
					else if (PacketUtil.SameIgnoreCase(configProp.GetValueText(), "ExcellentEffort"))
					{
						qosTrafficType = 2;
					}
					else if (PacketUtil.SameIgnoreCase(configProp.GetValueText(), "AudioVideo"))
					{
						qosTrafficType = 3;
					}
					else if (PacketUtil.SameIgnoreCase(configProp.GetValueText(), "Voice"))
					{
						qosTrafficType = 4;
					}
					else if (PacketUtil.SameIgnoreCase(configProp.GetValueText(), "Control"))
					{
						qosTrafficType = 5;
					}
					else
					{
						qosTrafficType = (short)configProp.ParseInt();
					}
					result = "";
				}
			}
			else if (configProp.NameEquals("CaptureIPPacketInfo"))
			{
				if (configProp.IsGetRequest())
				{
					result = (capturePacketInfo ? "True" : "False");
				}
				else
				{
					capturePacketInfo = configProp.ParseBool();
					result = "";
				}
			}
			else if (configProp.NameEquals("DestinationAddress"))
			{
				if (configProp.IsGetRequest())
				{
					result = ((destinationAddress == null) ? "" : destinationAddress.ToString());
				}
				else
				{
					// Setting DestinationAddress is accepted without effect; the value comes only
					// from packet information captured in OnReceiveComplete.
					result = "";
				}
			}
			else if (configProp.NameEquals("QOSDSCPValue"))
			{
				if (configProp.IsGetRequest())
				{
					result = qosDscpValue.ToString();
				}
				else
				{
					if (!ConnectionBase.IsWindowsNT())
					{
						throw new ErrorCodeException(702, "QOSDSCPValue is not supported on this operating system.");
					}
					qosDscpValue = configProp.ParseInt();
					result = "";
				}
			}
			else if (configProp.NameEquals("LocalHost"))
			{
				if (configProp.IsGetRequest())
				{
					// While active, the LocalHost getter returns the bound address. Otherwise it
					// returns the machine host name, or empty text when IPv6 is on, rather than
					// the stored localHost.
					result = GetLocalHostAddress();
				}
				else
				{
					SetLocalHostInternal(configProp.GetValueText());
					result = "";
				}
			}
			else if (configProp.NameEquals("LocalPort"))
			{
				if (configProp.IsGetRequest())
				{
					result = GetLocalPort().ToString();
				}
				else
				{
					SetLocalPort(configProp.ParseInt());
					result = "";
				}
			}
			else if (configProp.NameEquals("LogLevel"))
			{
				if (configProp.IsGetRequest())
				{
					result = GetLogLevel().ToString();
				}
				else
				{
					SetLogLevel(configProp.ParseInt());
					result = "";
				}
			}
			else if (configProp.NameEquals("AddressFamily"))
			{
				if (configProp.IsGetRequest())
				{
					result = ((int)addressFamily).ToString();
				}
				else
				{
					// The integer is cast directly to AddressFamily; a negative value such as -1
					// makes GetAddressFamily fall back to useIPv6.
					addressFamily = (AddressFamily)configProp.ParseInt();
					result = "";
				}
			}
			else if (configProp.NameEquals("DontFragment"))
			{
				if (configProp.IsGetRequest())
				{
					result = (dontFragment ? "True" : "False");
				}
				else
				{
					dontFragment = configProp.ParseBool();
					result = "";
				}
			}
			else if (configProp.NameEquals("DelayHostResolution"))
			{
				if (configProp.IsGetRequest())
				{
					result = (delayHostResolution ? "True" : "False");
				}
				else
				{
					delayHostResolution = configProp.ParseBool();
					result = "";
				}
			}
			else
			{
				result = base.ApplyOption(configProp);
			}
			return result;
		}


		/// <summary>
		/// Takes over an externally created socket under the lock, closing the current one first
		/// when active. OpenSocket then adopts this socket instead of creating one. The argument
		/// must be a Socket, or the cast throws.
		/// </summary>
		internal void SetSocket(object socket)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					CloseSocket();
				}
				ActiveSocket = (Socket)socket;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		internal object GetSocket()
		{
			return ActiveSocket;
		}


		/// <summary>
		/// Null data throws when data.Length is read, whereas SendData skips null or empty arrays.
		/// </summary>
		public virtual void Send(byte[] data)
		{
			SendBytes(data, 0, data.Length);
		}


		/// <summary>
		/// While active, refreshes the cached value from the socket, using the IPv6 option level
		/// for IPv6 sockets. Read failures are swallowed and the cached value is returned.
		/// </summary>
		internal virtual int GetTimeToLive()
		{
			int result;
			if (active)
			{
				try
				{
					timeToLive = (int)ActiveSocket.GetSocketOption((ActiveSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.IpTimeToLive);
				}
				catch
				{
				}
			}
			result = timeToLive;
			return result;
		}


		internal virtual void SetTimeToLive(int ttl)
		{
			// Values outside 0..255 are cached as 255, so 300 and -1 both read back as 255 while
			// inactive. A ttl of 0 is cached but not pushed to the socket.
			timeToLive = ((ttl >= 0 && ttl <= 255) ? ttl : 255);
			string str;
			if (active && ttl != 0)
			{
				try
				{
					ActiveSocket.SetSocketOption((ActiveSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, ttl);
				}
				catch (Exception ex)
				{
					str = "Could not set TimetoLive: " + ErrorCodeException.MessageOf(ex);
					// Socket failures are wrapped as error 700 with the underlying message.
					throw new ErrorCodeException(700, str);
				}
			}
		}


		internal int GetTypeOfService()
		{
			int result;
			if (active)
			{
				try
				{
					typeOfService = (int)ActiveSocket.GetSocketOption((ActiveSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService);
				}
				catch
				{
				}
			}
			result = typeOfService;
			return result;
		}


		/// <summary>
		/// The flags are stored before the socket call, so the value stays even if the call throws,
		/// and ApplySocketOptions applies it again at the next open.
		/// </summary>
		internal void SetQosFlags(int flags)
		{
			typeOfService = flags;
			string str;
			if (active)
			{
				try
				{
					ActiveSocket.SetSocketOption((ActiveSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService, flags);
				}
				catch (Exception ex)
				{
					str = "Could not set QOSFlags: " + ErrorCodeException.MessageOf(ex);
					throw new ErrorCodeException(700, str);
				}
			}
		}


		/// <summary>
		/// Holds SyncRoot across both the base reset and the socket close, so other locked methods
		/// see them as one step.
		/// </summary>
		internal override void ResetConnection()
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				base.ResetConnection();
				CloseSocket();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		public virtual void Start()
		{
			SetActive(true);
		}


		public virtual void Stop()
		{
			SetActive(false);
		}


		/// <summary>
		/// Activating opens the socket and fails with error 104 if already active; deactivating
		/// closes the socket only when active. IsActive takes SyncRoot again, which works because
		/// Monitor locks are reentrant. active is assigned only after OpenSocket returns, so a
		/// failed open, which closes the socket and throws, leaves it false.
		/// </summary>
		public virtual void SetActive(bool activate)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (activate)
				{
					if (IsActive())
					{
						throw new ErrorCodeException(104, "Control is already Active.");
					}
					OpenSocket();
				}
				else
				{
					if (IsActive())
					{
						CloseSocket();
					}
				}
				active = activate;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		public virtual bool IsActive()
		{
			bool lockTaken = false;
			bool result;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				result = active;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
			return result;
		}


		/// <summary>
		/// Called right after Bind. Each option is set in its own try, and on failure the field is
		/// refreshed from the socket's actual value so the getters report it. Buffer sizes of 2048
		/// or less, and dontRoute when false, are not sent.
		/// </summary>
		protected virtual void ApplySocketOptions()
		{
			try
			{
				if (inBufferSize > 2048)
				{
					ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, inBufferSize);
				}
			}
			catch
			{
				try
				{
					inBufferSize = (int)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
				}
				catch
				{
				}
			}
			try
			{
				if (outBufferSize > 2048)
				{
					ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, outBufferSize);
				}
			}
			catch
			{
				try
				{
					outBufferSize = (int)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
				}
				catch
				{
				}
			}
			try
			{
				if (dontRoute)
				{
					ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, dontRoute);
				}
			}
			catch
			{
				try
				{
					dontRoute = (bool)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute);
				}
				catch
				{
				}
			}
			try
			{
				ActiveSocket.SetSocketOption((ActiveSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService, typeOfService);
			}
			catch
			{
				try
				{
					typeOfService = (int)ActiveSocket.GetSocketOption(useIPv6 ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService);
				}
				catch
				{
				}
			}
			try
			{
				// SetTimeToLive throws on failure; the catch reads the socket's TTL back instead.
				SetTimeToLive(timeToLive);
			}
			catch
			{
				timeToLive = GetTimeToLive();
			}
			// Turns the broadcast option on or off only if it differs from whether RemoteAddress
			// is the broadcast address; the option is read as an int where nonzero means on.
			if (((int)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast) != 0) != IsBroadcast())
			{
				ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, IsBroadcast() ? 1 : 0);
			}
		}


		/// <summary>
		/// Subclasses return true to bind an IPv6 socket to the address from FindLinkLocalAddress
		/// instead of IPv6Any.
		/// </summary>
		protected virtual bool IsLinkLocalPreferred()
		{
			return false;
		}


		/// <summary>
		/// With a remote scope id above zero, returns the first local address with the same scope
		/// id. Otherwise it returns the first address whose text starts with "f" and is not
		/// excluded: text ending in "::1" or containing "::1%" (so "fe80::1%3" is skipped), or
		/// starting with "fe80::5efe". If nothing matches, including when no local address shares
		/// the given scope id, it throws error 118.
		/// </summary>
		protected IPAddress FindLinkLocalAddress()
		{
			long num = (RemoteAddress == null) ? 0L : RemoteAddress.ScopeId;
			ArrayList arrayList = NetworkAddressList.GetLocalAddresses(true);
			IPAddress result;
			if (num > 0L)
			{
				for (int i = 0; i < arrayList.Count; i++)
				{
					IPAddress iPAddress = (IPAddress)arrayList[i];
					if (num == iPAddress.ScopeId)
					{
						result = iPAddress;
						return result;
					}
				}
			}
			else
			{
				for (int i = 0; i < arrayList.Count; i++)
				{
					IPAddress iPAddress = (IPAddress)arrayList[i];
					string str = iPAddress.ToString();
					if (str.StartsWith("f", StringComparison.Ordinal))
					{
						if (!(str.EndsWith("::1", StringComparison.Ordinal) || str.IndexOf("::1%", StringComparison.Ordinal) > -1 || str.StartsWith("fe80::5efe", StringComparison.Ordinal)))
						{
							result = iPAddress;
							return result;
						}
					}
				}
			}
			string str2 = "Could not find a valid IPv6 link local address.";
			throw new ErrorCodeException(118, str2);
		}


		protected virtual bool CanReceive()
		{
			return true;
		}


		protected bool IsBroadcast()
		{
			return RemoteAddress == IPAddress.Broadcast;
		}


		/// <summary>
		/// Builds RemoteEndPoint once and caches it; the remote host and port setters clear it to
		/// force a rebuild. With delayed resolution, the stored host is resolved here first. Fails
		/// with error 102 when there is no address and 116 when the port is 0.
		/// </summary>
		protected virtual void ResolveRemoteEndPoint()
		{
			if (RemoteEndPoint == null)
			{
				if (delayHostResolution)
				{
					SetRemoteHostInternal(remoteHost);
				}
				if (RemoteAddress != null)
				{
					if (remotePort == 0)
					{
						string str = "RemotePort can't be zero. Please specify a valid service port number.";
						throw new ErrorCodeException(116, str);
					}
					RemoteEndPoint = new IPEndPoint(RemoteAddress, remotePort);
				}
				else
				{
					throw new ErrorCodeException(102, "The RemoteHost address is invalid.");
				}
			}
		}


		/// <summary>
		/// Returns empty text for IPv6, which SetLocalHostInternal treats as no local host, so
		/// OpenSocket binds to an any address.
		/// </summary>
		protected virtual string GetLocalHostName()
		{
			string result;
			if (useIPv6)
			{
				result = "";
			}
			else
			{
				result = Dns.GetHostName();
			}
			return result;
		}


		protected virtual AddressFamily GetAddressFamily()
		{
			AddressFamily result;
			if ((int)addressFamily >= 0)
			{
				result = addressFamily;
			}
			else
			{
				if (useIPv6)
				{
					result = AddressFamily.InterNetworkV6;
				}
				else
				{
					result = AddressFamily.InterNetwork;
				}
			}
			return result;
		}


		/// <summary>
		/// Datagram socket over UDP by default; subclasses can override the socket type and
		/// protocol.
		/// </summary>
		protected virtual SocketType GetSocketType()
		{
			return SocketType.Dgram;
		}


		protected virtual ProtocolType GetProtocolType()
		{
			return ProtocolType.Udp;
		}


		/// <summary>
		/// Either creates, configures and binds a new socket, or adopts one from SetSocket and only
		/// copies its end points. Both paths then switch to non-blocking mode, allocate a fresh
		/// maxPacketSize buffer, post the first receive and mark the socket ready to send. Any
		/// failure closes the socket and rethrows the error wrapped.
		/// </summary>
		protected virtual void OpenSocket()
		{
			try
			{
				if (ActiveSocket == null)
				{
					ActiveSocket = new Socket(GetAddressFamily(), GetSocketType(), GetProtocolType());
					// When IcmpV6 is the protocol on IPv6 and useIcmpV6 is set, the socket just
					// created is replaced by one using ProtocolType.IP.
					if (GetAddressFamily() == AddressFamily.InterNetworkV6 && GetProtocolType() == ProtocolType.IcmpV6 && useIcmpV6)
					{
						ActiveSocket = new Socket(GetAddressFamily(), GetSocketType(), ProtocolType.IP);
					}
					if (reuseAddress)
					{
						ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
					}
					if (dontFragment)
					{
						ActiveSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DontFragment, 1);
					}
					if (useIcmpV6)
					{
						ActiveSocket.SetSocketOption((GetAddressFamily() == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.HeaderIncluded, 1);
					}
					// With no local host set, a loopback remote host gets the matching loopback
					// local address; for example, remoteHost "localhost" binds to 127.0.0.1.
					// Otherwise the machine name is resolved under IPv4, or left empty under IPv6.
					if (LocalAddress == null && localHost.Length == 0)
					{
						if (remoteHost.Equals("127.0.0.1") || remoteHost.Equals("localhost"))
						{
							SetLocalHostInternal("127.0.0.1");
						}
						else if (useIPv6 && (remoteHost.Equals("::1") || remoteHost.Equals("0:0:0:0:0:0:0:1")))
						{
							SetLocalHostInternal("::1");
						}
						else
						{
							SetLocalHostInternal(GetLocalHostName());
						}
					}
					// Still no address, from an empty name or nothing set: binds to the any
					// address of the chosen family, or to a link-local address when a subclass
					// prefers one.
					if (LocalAddress == null)
					{
						if (!useIPv6)
						{
							LocalAddress = IPAddress.Any;
						}
						else if (IsLinkLocalPreferred())
						{
							LocalAddress = FindLinkLocalAddress();
						}
						else
						{
							LocalAddress = IPAddress.IPv6Any;
						}
					}
					// A localPort of 0 lets the system choose the port, which GetLocalPort reports
					// while active.
					LocalEndPoint = new IPEndPoint(LocalAddress, localPort);
					ActiveSocket.Bind(LocalEndPoint);
					ApplySocketOptions();
					// Connects only after options are applied and the remote end point is
					// resolved; while active with connectOnBind, the remote host and port setters
					// refuse changes.
					if (connectOnBind)
					{
						ResolveRemoteEndPoint();
						ActiveSocket.Connect(RemoteEndPoint);
					}
				}
				else
				{
					LocalEndPoint = ActiveSocket.LocalEndPoint;
					RemoteEndPoint = ActiveSocket.RemoteEndPoint;
				}
				// In non-blocking mode, SendTo reports would-block instead of waiting, and
				// SendBytes handles that case.
				ActiveSocket.Blocking = false;
				ReceiveEndPoint = null;
				// Reallocated on every open because MaxPacketSize may have changed since the last
				// one.
				receiveBuffer = new byte[maxPacketSize];
				BeginReceive();
				readyToSend = true;
			}
			catch (Exception innerException)
			{
				CloseSocket();
				throw new ErrorCodeException(innerException);
			}
		}


		/// <summary>
		/// Shutdown and Close errors are swallowed, so closing always clears ActiveSocket and
		/// readyToSend. Pending receive and send-wait callbacks carry the old socket as state, so
		/// they stop once ActiveSocket no longer matches.
		/// </summary>
		protected virtual void CloseSocket()
		{
			if (ActiveSocket != null)
			{
				try
				{
					ActiveSocket.Shutdown(SocketShutdown.Both);
				}
				catch
				{
				}
				try
				{
					ActiveSocket.Close();
				}
				catch
				{
				}
			}
			ActiveSocket = null;
			readyToSend = false;
		}


		/// <summary>
		/// Can change only while inactive (error 117), because OpenSocket is the only place that
		/// reads it.
		/// </summary>
		internal void SetConnectOnBind(bool connect)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					throw new ErrorCodeException(117, "Cannot change the property while control is Active.");
				}
				connectOnBind = connect;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		internal bool GetConnectOnBind()
		{
			return connectOnBind;
		}


		internal void SetMaxPacketSize(int size)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					throw new ErrorCodeException(112, "Cannot change the MaxPacketSize while control is Active.");
				}
				maxPacketSize = size;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		internal int GetMaxPacketSize()
		{
			return maxPacketSize;
		}


		/// <summary>
		/// Null data or a count of 0 returns without sending. Under the lock, it fails with error
		/// 135 while readyToSend is false and with 109 when inactive. On would-block, the socket
		/// goes to WaitUntilWritable on the thread pool and readyToSend stays false, so further
		/// sends fail with 135 until that task sets it. Other errors restore readyToSend and
		/// rethrow wrapped.
		/// </summary>
		public virtual void SendBytes(byte[] data, int offset, int count)
		{
			if (data != null && count != 0)
			{
				bool lockTaken = false;
				object lockObject = null;
				try
				{
					Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
					if (!readyToSend)
					{
						throw new ErrorCodeException(135, "Operation would block.");
					}
					if (!active)
					{
						throw new ErrorCodeException(109, "Control must be Active for this operation.");
					}
					try
					{
						readyToSend = false;
						ResolveRemoteEndPoint();
						ActiveSocket.SendTo(data, offset, count, SocketFlags.None, RemoteEndPoint);
						RecordBytesSent(count);
						readyToSend = true;
					}
					catch (Exception innerException)
					{
						if (innerException is SocketException && ErrorCodeException.GetSocketErrorCode(innerException) == 10035)
						{
							// Passes the blocked socket as state so WaitUntilWritable gives up if
							// that socket is closed or replaced.
							ThreadPool.QueueUserWorkItem(sendReadyCallback, ActiveSocket);
							throw new ErrorCodeException(135, "Operation would block.");
						}
						readyToSend = true;
						throw new ErrorCodeException(innerException);
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(lockObject);
					}
				}
			}
		}


		/// <summary>
		/// Runs on a pool thread with the socket that blocked. Poll takes microseconds, so each
		/// round waits up to 10 ms for writability, calls WaitThenRaiseLookupError(1) and ignores
		/// exceptions, until the socket is writable or replaced. Then, under the lock and only if
		/// the socket is still current, it marks it ready, calls OnSendReady ignoring its
		/// exceptions, and pulses SyncRoot.
		/// </summary>
		private void WaitUntilWritable(object socket)
		{
			if (!(ActiveSocket != null && socket == ActiveSocket))
			{
				return;
			}
			while (!readyToSend && socket == ActiveSocket)
			{
				try
				{
					readyToSend = ActiveSocket.Poll(10000, SelectMode.SelectWrite);
					WaitThenRaiseLookupError(1);
				}
				catch (Exception)
				{
				}
			}
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (socket == ActiveSocket)
				{
					readyToSend = true;
					try
					{
						OnSendReady();
					}
					catch
					{
					}
					DictionaryUtil.PulseAll(SyncRoot);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		/// <summary>
		/// Unlike Send, skips null or empty arrays instead of passing them on.
		/// </summary>
		public virtual void SendData(byte[] data)
		{
			if (data != null && data.Length != 0)
			{
				SendBytes(data, 0, data.Length);
			}
		}


		public bool IsReuseAllowed()
		{
			return reuseAddress;
		}


		/// <summary>
		/// Read only in OpenSocket, so a change takes effect at the next open.
		/// </summary>
		public void SetReuseAllowed(bool allowed)
		{
			reuseAddress = allowed;
		}


		public override int GetLogLevel()
		{
			return LogLevel;
		}


		public override void SetLogLevel(int level)
		{
			LogLevel = level;
		}


		/// <summary>
		/// While active, a size above 2048 is applied to the socket at once, and a failure throws
		/// error 700 without storing the value. While inactive, the value is only stored, and
		/// ApplySocketOptions applies it at open.
		/// </summary>
		internal void SetInBufferSize(int size)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					try
					{
						if (size > 2048)
						{
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, size);
						}
					}
					catch (Exception ex)
					{
						string message = "Could not set InBufferSize: " + ErrorCodeException.MessageOf(ex);
						throw new ErrorCodeException(700, message);
					}
				}
				inBufferSize = size;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		internal int GetInBufferSize()
		{
			return inBufferSize;
		}


		/// <summary>
		/// Same rules as SetInBufferSize, applied to the send buffer.
		/// </summary>
		internal void SetOutBufferSize(int size)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					try
					{
						if (size > 2048)
						{
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, size);
						}
					}
					catch (Exception ex)
					{
						string message = "Could not set OutBufferSize: " + ErrorCodeException.MessageOf(ex);
						throw new ErrorCodeException(700, message);
					}
				}
				outBufferSize = size;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		internal int GetOutBufferSize()
		{
			return outBufferSize;
		}


		/// <summary>
		/// Fails with error 107 while active. It bumps resolveRequestId so an older lookup's result
		/// is ignored, and clears the address. A literal IP is parsed directly, and under
		/// ipVersionSetting 2 its family sets useIPv6. A name is resolved asynchronously while this
		/// thread loops on WaitThenRaiseLookupError(100) until OnLocalHostResolved sets
		/// LocalAddress. A null or empty host leaves no address.
		/// </summary>
		internal void SetLocalHostInternal(string host)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					throw new ErrorCodeException(107, "Cannot change the LocalHost while control is Active.");
				}
				resolveRequestId++;
				LocalAddress = null;
				LocalEndPoint = null;
				localHost = ((host != null) ? host : "");
				if (localHost.Length != 0)
				{
					if (IPAddress.TryParse(host, out LocalAddress))
					{
						if (ipVersionSetting == 2)
						{
							useIPv6 = (LocalAddress.AddressFamily == AddressFamily.InterNetworkV6);
						}
					}
					else
					{
						StartTimeout();
						// Passes the current resolveRequestId as the async state so the callback
						// can compare it.
						Dns.BeginGetHostEntry(localHost, localHostResolvedCallback, resolveRequestId);
						while (LocalAddress == null)
						{
							WaitThenRaiseLookupError(100);
						}
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		/// <summary>
		/// Applies the result only if the request id still matches; a lookup failure is stored in
		/// LookupError instead of thrown. SyncRoot is pulsed in both cases so the waiting setter
		/// rechecks.
		/// </summary>
		internal void OnLocalHostResolved(IAsyncResult asyncResult)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (resolveRequestId.Equals(asyncResult.AsyncState))
				{
					try
					{
						IPHostEntry hostEntry = Dns.EndGetHostEntry(asyncResult);
						ApplyLocalHostEntry(hostEntry);
					}
					catch (Exception ex)
					{
						base.LookupError = new ErrorCodeException(ex);
					}
					DictionaryUtil.PulseAll(SyncRoot);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		private void ApplyLocalHostEntry(IPHostEntry hostEntry)
		{
			LocalAddress = hostEntry.AddressList[0];
			for (int i = 0; i < hostEntry.AddressList.Length; i++)
			{
				if (hostEntry.AddressList[i].AddressFamily == (useIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
				{
					LocalAddress = hostEntry.AddressList[i];
					break;
				}
			}
			if (ipVersionSetting == 2)
			{
				useIPv6 = (LocalAddress.AddressFamily == AddressFamily.InterNetworkV6);
			}
			localHost = LocalAddress.ToString();
		}


		internal string GetLocalHostAddress()
		{
			bool lockTaken = false;
			object lockObject = null;
			string result;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active && ActiveSocket != null)
				{
					result = ((IPEndPoint)ActiveSocket.LocalEndPoint).Address.ToString();
				}
				else
				{
					result = GetLocalHostName();
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
			return result;
		}


		/// <summary>
		/// Can change only while inactive (error 106); clearing LocalEndPoint makes OpenSocket
		/// build a new one.
		/// </summary>
		internal void SetLocalPort(int port)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					throw new ErrorCodeException(106, "Cannot change the LocalPort at this time. A connection is in progress.");
				}
				LocalEndPoint = null;
				localPort = port;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		/// <summary>
		/// While active, the bound port is read from the socket, so a configured 0 reads back as
		/// the port the system chose.
		/// </summary>
		internal int GetLocalPort()
		{
			bool lockTaken = false;
			int result;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active)
				{
					result = ((IPEndPoint)ActiveSocket.LocalEndPoint).Port;
				}
				else
				{
					result = localPort;
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
			return result;
		}


		/// <summary>
		/// When remoteHost still holds a name, as in delayed mode, this performs the lookup; after
		/// a completed lookup it holds address text and is simply parsed again.
		/// </summary>
		public void ReapplyRemoteHost()
		{
			SetRemoteHostInternal(remoteHost);
		}


		/// <summary>
		/// With delayed resolution, only the text is stored and the cached address and end point
		/// are cleared; ResolveRemoteEndPoint resolves the host at first use.
		/// </summary>
		public virtual void SetRemoteHost(string host)
		{
			if (delayHostResolution)
			{
				remoteHost = ((host != null) ? host : "");
				RemoteAddress = null;
				RemoteEndPoint = null;
			}
			else
			{
				SetRemoteHostInternal(host);
			}
		}


		/// <summary>
		/// Refused only while active with connectOnBind (error 101), so an active unconnected
		/// socket can change target between sends. Bumps resolveRequestId and clears the address
		/// and end point; a null or empty host stops there.
		/// </summary>
		public virtual void SetRemoteHostInternal(string host)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active && connectOnBind)
				{
					throw new ErrorCodeException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
				}
				resolveRequestId++;
				RemoteAddress = null;
				RemoteEndPoint = null;
				remoteHost = ((host != null) ? host : "");
				lastRemoteHost = remoteHost;
				if (remoteHost.Length == 0)
				{
					return;
				}
				// Turns broadcast off on a live socket first, so that only the broadcast address
				// below turns it back on.
				if (ActiveSocket != null)
				{
					int num = (int)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast);
					if (num != 0)
					{
						ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 0);
					}
				}
				// Only this exact text selects broadcast, storing the IPAddress.Broadcast instance
				// that IsBroadcast compares by reference.
				if (host.Equals("255.255.255.255"))
				{
					RemoteAddress = IPAddress.Broadcast;
					if (ActiveSocket != null)
					{
						int num2 = (int)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast);
						if (num2 != 1)
						{
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
						}
					}
					return;
				}
				// A literal address needs no lookup. In automatic mode its family sets useIPv6,
				// and a local address of the other family is dropped so the next open picks a
				// matching one.
				if (IPAddress.TryParse(remoteHost, out RemoteAddress))
				{
					if (ipVersionSetting == 2)
					{
						useIPv6 = (RemoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
						if (LocalAddress != null && LocalAddress.AddressFamily != RemoteAddress.AddressFamily)
						{
							LocalAddress = null;
						}
					}
					return;
				}
				// Resets LookupError so the loop below ends on either a resolved address or a new
				// error from OnRemoteHostResolved.
				base.LookupError = null;
				Dns.BeginGetHostEntry(remoteHost, remoteHostResolvedCallback, resolveRequestId);
				while (RemoteAddress == null && base.LookupError == null)
				{
					WaitThenRaiseLookupError(100);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		/// <summary>
		/// Same request-id check and error capture as OnLocalHostResolved, applied to remote
		/// lookups.
		/// </summary>
		internal void OnRemoteHostResolved(IAsyncResult asyncResult)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (resolveRequestId.Equals(asyncResult.AsyncState))
				{
					try
					{
						IPHostEntry hostEntry = Dns.EndGetHostEntry(asyncResult);
						ApplyRemoteHostEntry(hostEntry);
					}
					catch (Exception ex)
					{
						base.LookupError = new ErrorCodeException(ex);
					}
					DictionaryUtil.PulseAll(SyncRoot);
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		/// <summary>
		/// Unlike the local case, there is no fallback: without an address of the wanted family it
		/// throws error 102, which the callback stores as LookupError. For example, with IPv6 off
		/// and a name that has only IPv6 addresses, the message is "Address not found for specified
		/// host." On success, remoteHost becomes the address text while lastRemoteHost keeps the
		/// name.
		/// </summary>
		private void ApplyRemoteHostEntry(IPHostEntry hostEntry)
		{
			for (int i = 0; i < hostEntry.AddressList.Length; i++)
			{
				if (hostEntry.AddressList[i].AddressFamily == (useIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
				{
					RemoteAddress = hostEntry.AddressList[i];
					break;
				}
			}
			if (ipVersionSetting == 2 && RemoteAddress != null)
			{
				useIPv6 = (RemoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
				if (LocalAddress != null && LocalAddress.AddressFamily != RemoteAddress.AddressFamily)
				{
					LocalAddress = null;
				}
			}
			if (RemoteAddress == null)
			{
				throw new ErrorCodeException(102, (useIPv6 ? "IPv6 address" : "Address") + " not found for specified host.");
			}
			remoteHost = RemoteAddress.ToString();
		}


		internal string GetRemoteHostName()
		{
			return remoteHost;
		}


		internal string GetLastRemoteHost()
		{
			return lastRemoteHost;
		}


		/// <summary>
		/// Returns the address in ReceiveEndPoint when it is set, otherwise the remote host text.
		/// After an open this is the any address until a datagram arrives, and then the sender of
		/// the latest datagram.
		/// </summary>
		public string GetRemoteAddressText()
		{
			return (ReceiveEndPoint != null) ? ((IPEndPoint)ReceiveEndPoint).Address.ToString() : remoteHost;
		}


		/// <summary>
		/// Same restriction as the remote host (error 100); clearing RemoteEndPoint makes the next
		/// send rebuild it.
		/// </summary>
		internal void SetRemotePort(int port)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (active && connectOnBind)
				{
					throw new ErrorCodeException(100, "Cannot change the RemotePort at this time. A connection is in progress.");
				}
				RemoteEndPoint = null;
				remotePort = port;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		internal int GetRemotePort()
		{
			return remotePort;
		}


		public virtual void DisableEvents()
		{
			SetEventsEnabled(false);
		}


		public virtual void EnableEvents()
		{
			SetEventsEnabled(true);
		}


		/// <summary>
		/// Pulses SyncRoot after the change so waiters, such as the disabled-events loop in
		/// OnReceiveComplete that also rechecks every 100 ms, see the new value.
		/// </summary>
		public virtual void SetEventsEnabled(bool enabled)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				eventsEnabled = enabled;
				DictionaryUtil.PulseAll(SyncRoot);
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		public virtual bool GetEventsEnabled()
		{
			return eventsEnabled;
		}


		/// <summary>
		/// Posts one asynchronous receive into receiveBuffer, using the message variant when packet
		/// information is captured. The socket itself is the async state, so the completion can
		/// tell whether it was replaced. A failure is reported through OnError and retried until a
		/// receive is posted or ActiveSocket becomes null.
		/// </summary>
		internal void BeginReceive()
		{
			bool flag = false;
			while (ActiveSocket != null && !flag)
			{
				try
				{
					if (useIPv6)
					{
						// The any end point's family follows useIPv6 so it matches the socket's
						// family.
						ReceiveEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
					}
					else
					{
						ReceiveEndPoint = new IPEndPoint(IPAddress.Any, 0);
					}
					if (capturePacketInfo)
					{
						ActiveSocket.BeginReceiveMessageFrom(receiveBuffer, 0, maxPacketSize, SocketFlags.None, ref ReceiveEndPoint, receiveCallback, ActiveSocket);
					}
					else
					{
						ActiveSocket.BeginReceiveFrom(receiveBuffer, 0, maxPacketSize, SocketFlags.None, ref ReceiveEndPoint, receiveCallback, ActiveSocket);
					}
					flag = true;
				}
				catch (Exception innerException)
				{
					ErrorCodeException error = new ErrorCodeException(innerException);
					OnError(error.GetErrorCode(), error.GetDescription());
				}
			}
		}


		/// <summary>
		/// Ignores completions for a socket that is no longer current. Otherwise it ends the
		/// receive, waits in 100 ms steps while events are disabled, returning if the socket is
		/// replaced meanwhile, and hands the data with the sender's address and port to
		/// OnDataReceived. It then posts the next receive, holding the lock for the whole callback.
		/// </summary>
		private void OnReceiveComplete(IAsyncResult asyncResult)
		{
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
				if (asyncResult.AsyncState != ActiveSocket)
				{
					return;
				}
				try
				{
					int num = 0;
					if (capturePacketInfo)
					{
						SocketFlags socketFlags = SocketFlags.None;
						IPPacketInformation ipPacketInformation;
						num = ActiveSocket.EndReceiveMessageFrom(asyncResult, ref socketFlags, ref ReceiveEndPoint, out ipPacketInformation);
						// The local address the datagram was sent to, reported by the
						// DestinationAddress option.
						destinationAddress = ipPacketInformation.Address;
					}
					else
					{
						num = ActiveSocket.EndReceiveFrom(asyncResult, ref ReceiveEndPoint);
					}
					// While events are disabled, the datagram already received is held here rather
					// than dropped.
					while (!eventsEnabled)
					{
						DictionaryUtil.Wait(SyncRoot, 100);
						if (asyncResult.AsyncState != ActiveSocket)
						{
							return;
						}
					}
					// A copy is handed out because the next receive reuses receiveBuffer; 512
					// bytes received into a 4096-byte buffer produce a 512-byte array.
					byte[] array = new byte[num];
					Array.Copy(receiveBuffer, 0, array, 0, num);
					RecordBytesSent(num);
					IPEndPoint iPEndPoint = (IPEndPoint)ReceiveEndPoint;
					string address = iPEndPoint.Address.ToString();
					int port = iPEndPoint.Port;
					OnDataReceived(array, address, port);
					if (asyncResult.AsyncState != ActiveSocket)
					{
						return;
					}
				}
				catch (Exception innerException)
				{
					// Socket errors 10035 and 10038 are ignored, 10054 is reported with its own
					// message, and any other socket error is reported with the exception text.
					// Other exception types are not reported, and in every case a new receive is
					// posted.
					if (innerException is SocketException)
					{
						int errorCode = ((SocketException)innerException).ErrorCode;
						switch (errorCode)
						{
							case 10035:
							case 10038:
								break;
							case 10054:
								OnError(errorCode, "Destination unreachable (service unavailable?).");
								break;
							default:
								OnError(errorCode, "Winsock error in recv(): " + innerException.Message);
								break;
						}
					}
				}
				BeginReceive();
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(lockObject);
				}
			}
		}


		/// <summary>
		/// Hook for subclasses; the base ignores received data. It is called while SyncRoot is
		/// held.
		/// </summary>
		public virtual void OnDataReceived(byte[] data, string address, int port)
		{
		}


		/// <summary>
		/// Hook called from WaitUntilWritable once sending can resume; exceptions it throws are
		/// swallowed.
		/// </summary>
		public virtual void OnSendReady()
		{
		}


		/// <summary>
		/// The base implementation discards the errors that BeginReceive and OnReceiveComplete
		/// report.
		/// </summary>
		public override void OnError(int error, string desc)
		{
		}

		#endregion
	}
}
