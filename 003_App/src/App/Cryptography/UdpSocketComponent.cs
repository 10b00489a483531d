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

		private AsyncCallback localHostResolvedCallback = null;
		private AsyncCallback remoteHostResolvedCallback = null;
		private AsyncCallback receiveCallback = null;
		private WaitCallback sendReadyCallback = null;

		#endregion

		#region Status Members

		private int maxPacketSize = 4096;
		private byte[] receiveBuffer = new byte[4096];
		private string remoteHost = "";
		private string lastRemoteHost = "";
		private int remotePort = 0;
		private string localHost = "";
		private int localPort = 0;
		private bool active = false;
		private int inBufferSize = ((NtlmProviderBase.O() < 6) ? 65536 : 0);
		private int outBufferSize = ((NtlmProviderBase.O() < 6) ? 65536 : 0);
		private bool eventsEnabled = true;
		private bool connectOnBind = false;
		private bool dontRoute = false;
		protected bool useIPv6 = false;
		protected int ipVersionSetting = 0;
		private bool readyToSend = false;
		protected int timeToLive = 0;
		private bool reuseAddress = false;
		protected bool dontFragment = false;
		protected int typeOfService = 0;
		protected short qosTrafficType = 0;
		protected int qosDscpValue = 0;
		protected IntPtr nativeHandle = IntPtr.Zero;
		protected int pendingFlags = 0;
		protected bool useIcmpV6 = false;
		protected int LogLevel = 1;

		private int resolveRequestId = 0;

		#endregion

		#region Network Members

		protected Socket ActiveSocket = null;
		protected IPAddress LocalAddress = null;
		protected EndPoint LocalEndPoint = null;
		protected IPAddress RemoteAddress = null;
		protected EndPoint RemoteEndPoint = null;
		protected EndPoint ReceiveEndPoint = null;
		private IPAddress destinationAddress = null;
		private AddressFamily addressFamily = AddressFamily.Unknown;
		private bool capturePacketInfo = false;
		protected bool delayHostResolution = false;

		#endregion


		#region Constructors

		internal UdpSocketComponent(object _owner) : base(_owner)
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


		protected internal virtual void ResetState()
		{
			maxPacketSize = 4096;
			receiveBuffer = new byte[4096];
			remoteHost = "";
			remotePort = 0;
			localHost = "";
			localPort = 0;
			active = false;
			inBufferSize = ((NtlmProviderBase.O() < 6) ? 65536 : 0);
			outBufferSize = ((NtlmProviderBase.O() < 6) ? 65536 : 0);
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

		public override void ReleaseReferences(bool active)
		{
			base.ReleaseReferences(active);
			if (ConnectionBase.D() && nativeHandle != IntPtr.Zero)
			{
				QosHelper.ReleaseQosHandle(ref nativeHandle);
			}
		}


		protected internal override string ApplyOption(ConfigRequest configProp)
		{
			string result;
			if (configProp.t("MaxPacketSize") || configProp.t("MaxMessageSize"))
			{
				if (!configProp.g())
				{
					SetMaxPacketSize(configProp.P());
					result = "";
				}
				else
				{
					result = GetMaxPacketSize().ToString();
				}
			}
			else if (configProp.t("InBufferSize"))
			{
				if (!configProp.g())
				{
					SetInBufferSize(configProp.P());
					result = "";
				}
				else
				{
					result = GetInBufferSize().ToString();
				}
			}
			else if (configProp.t("OutBufferSize"))
			{
				if (!configProp.g())
				{
					SetOutBufferSize(configProp.P());
					result = "";
				}
				else
				{
					result = GetOutBufferSize().ToString();
				}
			}
			else if (configProp.t("AbsoluteTimeout"))
			{
				if (!configProp.g())
				{
					t(configProp.q());
					result = "";
				}
				else
				{
					result = B().ToString();
				}
			}
			else if (configProp.t("TimeToLive"))
			{
				if (!configProp.g())
				{
					SetTimeToLive(configProp.P());
					result = "";
				}
				else
				{
					result = GetReuseAddress().ToString();
				}
			}
			else if (configProp.t("QOSFlags"))
			{
				if (!configProp.g())
				{
					SetQosFlags(configProp.P());
					result = "";
				}
				else
				{
					result = GetTypeOfService().ToString();
				}
			}
			else if (configProp.t("ShareLocalPort"))
			{
				if (!configProp.g())
				{
					SetReuseAllowed(configProp.q());
					result = "";
				}
				else
				{
					result = IsReuseAllowed().ToString();
				}
			}
			else if (configProp.t("SocketHandle"))
			{
				if (!configProp.g())
				{
					SetSocket(configProp.L());
					result = "";
				}
				else
				{
					result = string.Concat(GetSocket());
				}
			}
			else if (configProp.t("UseIPv6"))
			{
				if (configProp.g())
				{
					result = useIPv6.ToString();
				}
				else
				{
					if (configProp.L().Trim().Equals(2.ToString()))
					{
						useIPv6 = true;
						ipVersionSetting = 2;
					}
					else
					{
						useIPv6 = configProp.q();
						ipVersionSetting = (useIPv6 ? 1 : 0);
					}
					result = "";
				}
			}
			else if (configProp.t("QOSTrafficType"))
			{
				if (configProp.g())
				{
					result = qosTrafficType.ToString();
				}
				else
				{
					if (!ConnectionBase.D())
					{
						throw new QuicException(702, "QOSTrafficType is not supported on this operating system.");
					}
					if (PacketUtil.iy(configProp.L(), "BestEffort"))
					{
						qosTrafficType = 0;
					}
					else if (PacketUtil.iy(configProp.L(), "Background"))
					{
						qosTrafficType = 1;
					}
					else if (PacketUtil.iy(configProp.L(), "ExcellentEffort"))
					{
						qosTrafficType = 2;
					}
					else if (PacketUtil.iy(configProp.L(), "AudioVideo"))
					{
						qosTrafficType = 3;
					}
					else if (PacketUtil.iy(configProp.L(), "Voice"))
					{
						qosTrafficType = 4;
					}
					else if (PacketUtil.iy(configProp.L(), "Control"))
					{
						qosTrafficType = 5;
					}
					else
					{
						qosTrafficType = (short)configProp.P();
					}
					result = "";
				}
			}
			else if (configProp.t("CaptureIPPacketInfo"))
			{
				if (configProp.g())
				{
					result = (capturePacketInfo ? "True" : "False");
				}
				else
				{
					capturePacketInfo = configProp.q();
					result = "";
				}
			}
			else if (configProp.t("DestinationAddress"))
			{
				if (configProp.g())
				{
					result = ((destinationAddress == null) ? "" : destinationAddress.ToString());
				}
				else
				{
					result = "";
				}
			}
			else if (configProp.t("QOSDSCPValue"))
			{
				if (configProp.g())
				{
					result = qosDscpValue.ToString();
				}
				else
				{
					if (!ConnectionBase.D())
					{
						throw new QuicException(702, "QOSDSCPValue is not supported on this operating system.");
					}
					qosDscpValue = configProp.P();
					result = "";
				}
			}
			else if (configProp.t("LocalHost"))
			{
				if (configProp.g())
				{
					result = GetLocalHostAddress();
				}
				else
				{
					SetLocalHost(configProp.L());
					result = "";
				}
			}
			else if (configProp.t("LocalPort"))
			{
				if (configProp.g())
				{
					result = GetLocalPort().ToString();
				}
				else
				{
					SetLocalPort(configProp.P());
					result = "";
				}
			}
			else if (configProp.t("LogLevel"))
			{
				if (configProp.g())
				{
					result = GetLogLevel().ToString();
				}
				else
				{
					SetLogLevel(configProp.P());
					result = "";
				}
			}
			else if (configProp.t("AddressFamily"))
			{
				if (configProp.g())
				{
					result = ((int)addressFamily).ToString();
				}
				else
				{
					addressFamily = (AddressFamily)configProp.P();
					result = "";
				}
			}
			else if (configProp.t("DontFragment"))
			{
				if (configProp.g())
				{
					result = (dontFragment ? "True" : "False");
				}
				else
				{
					dontFragment = configProp.q();
					result = "";
				}
			}
			else if (configProp.t("DelayHostResolution"))
			{
				if (configProp.g())
				{
					result = (delayHostResolution ? "True" : "False");
				}
				else
				{
					delayHostResolution = configProp.q();
					result = "";
				}
			}
			else
			{
				result = base.ApplyOption(configProp);
			}
			return result;
		}


		internal void SetSocket(object _soc)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active;
				if (!condition)
				{
					CloseSocket();
				}
				ActiveSocket = (Socket)_soc;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal object GetSocket()
		{
			object socket = ActiveSocket;
			return socket;
		}


		public virtual void Send(byte[] _b)
		{
			SendBytes(_b, 0, _b.Length);
		}


		internal virtual int GetReuseAddress()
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


		internal virtual void SetTimeToLive(int v)
		{
			timeToLive = ((v >= 0 && v <= 255) ? v : 255);
			string str;
			if (active && v != 0)
			{
				try
				{
					ActiveSocket.SetSocketOption((ActiveSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.IpTimeToLive, v);
				}
				catch (Exception ex)
				{
					str = "Could not set TimetoLive: " + QuicException.L(ex);
					throw new QuicException(700, str);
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


		internal void SetQosFlags(int _flags)
		{
			typeOfService = _flags;
			string str;
			if (active)
			{
				try
				{
					ActiveSocket.SetSocketOption((ActiveSocket.AddressFamily == AddressFamily.InterNetworkV6) ? SocketOptionLevel.IPv6 : SocketOptionLevel.IP, SocketOptionName.TypeOfService, _flags);
				}
				catch (Exception ex)
				{
					str = "Could not set QOSFlags: " + QuicException.L(ex);
					throw new QuicException(700, str);
				}
			}
		}


		internal override void ResetConnection()
		{
			bool lockTaken = false;
			object obj3 = null;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				base.ResetConnection();
				CloseSocket();
			}
			finally
			{
				bool condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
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


		public virtual void SetActive(bool pActive)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !pActive;
				if (!condition)
				{
					condition = !IsActive();
					if (!condition)
					{
						throw new QuicException(104, "Control is already Active.");
					}
					OpenSocket();
				}
				else
				{
					condition = !IsActive();
					if (!condition)
					{
						CloseSocket();
					}
				}
				active = pActive;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		public virtual bool IsActive()
		{
			bool lockTaken = false;
			bool result;
			object obj3 = null;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				result = active;
			}
			finally
			{
				bool condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
			return result;
		}


		protected virtual void ApplySocketOptions()
		{
			bool condition;
			try
			{
				condition = (inBufferSize > 2048);
				if (condition)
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
				condition = (outBufferSize > 2048);
				if (condition)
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
				condition = dontRoute;
				if (condition)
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
				SetTimeToLive(timeToLive);
			}
			catch
			{
				timeToLive = GetReuseAddress();
			}
			condition = !((int)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast) == 0);
			if (!(condition == IsBroadcast()))
			{
				ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, IsBroadcast() ? 1 : 0);
			}
		}


		protected virtual bool IsLinkLocalPreferred()
		{
			return false;
		}


		protected IPAddress FindLinkLocalAddress()
		{
			long num = (RemoteAddress == null) ? 0L : RemoteAddress.ScopeId;
			ArrayList arrayList = NetworkAddressList.w(true);
			bool condition;
			IPAddress result;
			if (num > 0L)
			{
				for (int i = 0; i < arrayList.Count; i++)
				{
					IPAddress iPAddress = (IPAddress)arrayList[i];
					condition = (num == iPAddress.ScopeId);
					if (condition)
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
					condition = str.StartsWith("f", StringComparison.Ordinal);
					if (condition)
					{
						condition = (str.EndsWith("::1", StringComparison.Ordinal) || str.IndexOf("::1%", StringComparison.Ordinal) > -1 || str.StartsWith("fe80::5efe", StringComparison.Ordinal));
						if (!condition)
						{
							result = iPAddress;
							return result;
						}
					}
				}
			}
			string str2 = "Could not find a valid IPv6 link local address.";
			throw new QuicException(118, str2);
		}


		protected virtual bool CanReceive()
		{
			return true;
		}


		protected bool IsBroadcast()
		{
			return RemoteAddress == IPAddress.Broadcast;
		}


		protected virtual void ResolveRemoteEndPoint()
		{
			bool condition = RemoteEndPoint != null;
			if (!condition)
			{
				condition = delayHostResolution;
				if (condition)
				{
					SetRemoteHostInternal(remoteHost);
				}
				condition = (RemoteAddress == null);
				if (!condition)
				{
					condition = (remotePort != 0);
					if (!condition)
					{
						string str = "RemotePort can't be zero. Please specify a valid service port number.";
						throw new QuicException(116, str);
					}
					RemoteEndPoint = new IPEndPoint(RemoteAddress, remotePort);
				}
				else
				{
					throw new QuicException(102, "The RemoteHost address is invalid.");
				}
			}
		}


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


		protected virtual SocketType GetSocketType()
		{
			SocketType result = SocketType.Dgram;
			return result;
		}


		protected virtual ProtocolType GetProtocolType()
		{
			ProtocolType result = ProtocolType.Udp;
			return result;
		}


		protected virtual void OpenSocket()
		{
			try
			{
				if (ActiveSocket == null)
				{
					ActiveSocket = new Socket(GetAddressFamily(), GetSocketType(), GetProtocolType());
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
					if (LocalAddress == null && localHost.Length == 0)
					{
						if (remoteHost.Equals("127.0.0.1") || remoteHost.Equals("localhost"))
						{
							SetLocalHost("127.0.0.1");
						}
						else if (useIPv6 && (remoteHost.Equals("::1") || remoteHost.Equals("0:0:0:0:0:0:0:1")))
						{
							SetLocalHost("::1");
						}
						else
						{
							SetLocalHost(GetLocalHostName());
						}
					}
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
					LocalEndPoint = new IPEndPoint(LocalAddress, localPort);
					ActiveSocket.Bind(LocalEndPoint);
					ApplySocketOptions();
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
				ActiveSocket.Blocking = false;
				ReceiveEndPoint = null;
				receiveBuffer = new byte[maxPacketSize];
				BeginReceive();
				readyToSend = true;
			}
			catch (Exception innerException)
			{
				CloseSocket();
				throw new QuicException(innerException);
			}
		}


		protected virtual void CloseSocket()
		{
			bool condition = ActiveSocket == null;
			if (!condition)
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


		internal void SetConnectOnBind(bool _connect)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active;
				if (!condition)
				{
					throw new QuicException(117, "Cannot change the property while control is Active.");
				}
				connectOnBind = _connect;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal bool GetConnectOnBind()
		{
			bool result = connectOnBind;
			return result;
		}


		internal void SetMaxPacketSize(int _maxPacketSize)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active;
				if (!condition)
				{
					throw new QuicException(112, "Cannot change the MaxPacketSize while control is Active.");
				}
				maxPacketSize = _maxPacketSize;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal int GetMaxPacketSize()
		{
			int result = maxPacketSize;
			return result;
		}


		public virtual void SendBytes(byte[] _b, int _offset, int _count)
		{
			bool condition = _b == null || _count == 0;
			if (!condition)
			{
				bool lockTaken = false;
				object obj3 = null;
				try
				{
					Monitor.Enter(obj3 = R, ref lockTaken);
					condition = readyToSend;
					if (!condition)
					{
						throw new QuicException(135, "Operation would block.");
					}
					condition = active;
					if (!condition)
					{
						throw new QuicException(109, "Control must be Active for this operation.");
					}
					try
					{
						readyToSend = false;
						ResolveRemoteEndPoint();
						ActiveSocket.SendTo(_b, _offset, _count, SocketFlags.None, RemoteEndPoint);
						W(_count);
						readyToSend = true;
					}
					catch (Exception innerException)
					{
						condition = !(innerException is SocketException && QuicException.V(innerException) == 10035);
						if (!condition)
						{
							ThreadPool.QueueUserWorkItem(sendReadyCallback, ActiveSocket);
							throw new QuicException(135, "Operation would block.");
						}
						readyToSend = true;
						throw new QuicException(innerException);
					}
				}
				finally
				{
					condition = !lockTaken;
					if (!condition)
					{
						Monitor.Exit(obj3);
					}
				}
			}
		}


		private void WaitUntilWritable(object _soc)
		{
			bool condition = !(ActiveSocket != null && _soc == ActiveSocket);
			if (condition)
			{
				return;
			}
			while (!readyToSend && _soc == ActiveSocket)
			{
				try
				{
					readyToSend = ActiveSocket.Poll(10000, SelectMode.SelectWrite);
					T(1);
				}
				catch (Exception)
				{
				}
			}
			bool lockTaken = false;
			object obj3 = null;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = (_soc != ActiveSocket);
				if (!condition)
				{
					readyToSend = true;
					try
					{
						OnSendReady();
					}
					catch
					{
					}
					DictionaryUtil.J(R);
				}
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		public virtual void SendData(byte[] _b)
		{
			bool condition = _b != null && _b.Length != 0;
			if (condition)
			{
				SendBytes(_b, 0, _b.Length);
			}
		}


		public bool IsReuseAllowed()
		{
			bool result = reuseAddress;
			return result;
		}


		public void SetReuseAllowed(bool _share)
		{
			reuseAddress = _share;
		}


		public override int GetLogLevel()
		{
			int result = LogLevel;
			return result;
		}


		public override void SetLogLevel(int _level)
		{
			LogLevel = _level;
		}


		internal void SetInBufferSize(int _n)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active;
				if (!condition)
				{
					try
					{
						condition = (_n <= 2048);
						if (!condition)
						{
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, _n);
						}
					}
					catch (Exception ex)
					{
						string message = "Could not set InBufferSize: " + QuicException.L(ex);
						throw new QuicException(700, message);
					}
				}
				inBufferSize = _n;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal int GetInBufferSize()
		{
			int result = inBufferSize;
			return result;
		}


		internal void SetOutBufferSize(int _n)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active;
				if (!condition)
				{
					try
					{
						condition = (_n <= 2048);
						if (!condition)
						{
							ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, _n);
						}
					}
					catch (Exception ex)
					{
						string message = "Could not set OutBufferSize: " + QuicException.L(ex);
						throw new QuicException(700, message);
					}
				}
				outBufferSize = _n;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal int GetOutBufferSize()
		{
			int result = outBufferSize;
			return result;
		}


		internal void SetLocalHost(string _host)
		{
			SetLocalHostInternal(_host);
		}


		internal void SetLocalHostInternal(string _host)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active;
				if (!condition)
				{
					throw new QuicException(107, "Cannot change the LocalHost while control is Active.");
				}
				resolveRequestId++;
				LocalAddress = null;
				LocalEndPoint = null;
				localHost = ((_host != null) ? _host : "");
				condition = (localHost.Length == 0);
				if (!condition)
				{
					condition = !IPAddress.TryParse(_host, out LocalAddress);
					if (!condition)
					{
						if (ipVersionSetting == 2)
						{
							useIPv6 = (LocalAddress.AddressFamily == AddressFamily.InterNetworkV6);
						}
					}
					else
					{
						StartTimeout();
						Dns.BeginGetHostEntry(localHost, localHostResolvedCallback, resolveRequestId);
						while (LocalAddress == null)
						{
							T(100);
						}
					}
				}
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal void OnLocalHostResolved(IAsyncResult ar)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = resolveRequestId.Equals(ar.AsyncState);
				if (condition)
				{
					try
					{
						IPHostEntry iPHostEntry = Dns.EndGetHostEntry(ar);
						ApplyLocalHostEntry(iPHostEntry);
					}
					catch (Exception ex)
					{
						base.x = new QuicException(ex);
					}
					DictionaryUtil.J(R);
				}
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		private void ApplyLocalHostEntry(IPHostEntry _iphe)
		{
			LocalAddress = _iphe.AddressList[0];
			for (int i = 0; i < _iphe.AddressList.Length; i++)
			{
				bool condition = _iphe.AddressList[i].AddressFamily == (useIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
				if (condition)
				{
					LocalAddress = _iphe.AddressList[i];
					break;
				}
			}
			bool condition2 = ipVersionSetting == 2;
			if (condition2)
			{
				useIPv6 = (LocalAddress.AddressFamily == AddressFamily.InterNetworkV6);
			}
			localHost = LocalAddress.ToString();
		}


		internal string GetLocalHostAddress()
		{
			bool lockTaken = false;
			object obj3 = null;
			string result;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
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
				bool condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
			return result;
		}


		internal void SetLocalPort(int _port)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active;
				if (!condition)
				{
					throw new QuicException(106, "Cannot change the LocalPort at this time. A connection is in progress.");
				}
				LocalEndPoint = null;
				localPort = _port;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal int GetLocalPort()
		{
			bool lockTaken = false;
			int result;
			object obj3 = null;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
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
				bool condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
			return result;
		}


		public void ReapplyRemoteHost()
		{
			SetRemoteHostInternal(remoteHost);
		}


		public virtual void SetRemoteHost(string _host)
		{
			bool condition = !delayHostResolution;
			if (!condition)
			{
				remoteHost = ((_host != null) ? _host : "");
				RemoteAddress = null;
				RemoteEndPoint = null;
			}
			else
			{
				SetRemoteHostInternal(_host);
			}
		}


		public virtual void SetRemoteHostInternal(string _host)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active || !connectOnBind;
				if (!condition)
				{
					throw new QuicException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
				}
				resolveRequestId++;
				RemoteAddress = null;
				RemoteEndPoint = null;
				remoteHost = ((_host != null) ? _host : "");
				lastRemoteHost = remoteHost;
				if (remoteHost.Length == 0)
				{
					return;
				}
				if (ActiveSocket != null)
				{
					int num = (int)ActiveSocket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast);
					if (num != 0)
					{
						ActiveSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 0);
					}
				}
				if (_host.Equals("255.255.255.255"))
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
				base.x = null;
				Dns.BeginGetHostEntry(remoteHost, remoteHostResolvedCallback, resolveRequestId);
				while (RemoteAddress == null && base.x == null)
				{
					T(100);
				}
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal void OnRemoteHostResolved(IAsyncResult ar)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = resolveRequestId.Equals(ar.AsyncState);
				if (condition)
				{
					try
					{
						IPHostEntry hostent = Dns.EndGetHostEntry(ar);
						ApplyRemoteHostEntry(hostent);
					}
					catch (Exception ex)
					{
						base.x = new QuicException(ex);
					}
					DictionaryUtil.J(R);
				}
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		private void ApplyRemoteHostEntry(IPHostEntry _iphe)
		{
			for (int i = 0; i < _iphe.AddressList.Length; i++)
			{
				bool condition = _iphe.AddressList[i].AddressFamily == (useIPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork);
				if (condition)
				{
					RemoteAddress = _iphe.AddressList[i];
					break;
				}
			}
			bool condition2 = ipVersionSetting == 2 && RemoteAddress != null;
			if (condition2)
			{
				useIPv6 = (RemoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
				condition2 = (LocalAddress != null && LocalAddress.AddressFamily != RemoteAddress.AddressFamily);
				if (condition2)
				{
					LocalAddress = null;
				}
			}
			bool condition3 = RemoteAddress == null;
			if (condition3)
			{
				throw new QuicException(102, (useIPv6 ? "IPv6 address" : "Address") + " not found for specified host.");
			}
			remoteHost = RemoteAddress.ToString();
		}


		internal string GetRemoteHostName()
		{
			string result = remoteHost;
			return result;
		}


		internal string GetLastRemoteHost()
		{
			string result = lastRemoteHost;
			return result;
		}


		public string GetRemoteAddressText()
		{
			string result = (ReceiveEndPoint != null) ? ((IPEndPoint)ReceiveEndPoint).Address.ToString() : remoteHost;
			return result;
		}


		internal void SetRemotePort(int _port)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				condition = !active || !connectOnBind;
				if (!condition)
				{
					throw new QuicException(100, "Cannot change the RemotePort at this time. A connection is in progress.");
				}
				RemoteEndPoint = null;
				remotePort = _port;
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		internal int GetRemotePort()
		{
			int result = remotePort;
			return result;
		}


		public virtual void DisableEvents()
		{
			SetEventsEnabled(false);
		}


		public virtual void EnableEvents()
		{
			SetEventsEnabled(true);
		}


		public virtual void SetEventsEnabled(bool _ima)
		{
			bool lockTaken = false;
			object obj3 = null;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				eventsEnabled = _ima;
				DictionaryUtil.J(R);
			}
			finally
			{
				bool condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		public virtual bool IsEventsEnabled()
		{
			bool result = GetEventsEnabled();
			return result;
		}


		public virtual bool GetEventsEnabled()
		{
			bool result = eventsEnabled;
			return result;
		}


		internal void BeginReceive()
		{
			bool flag = false;
			while (ActiveSocket != null && !flag)
			{
				try
				{
					bool condition = !useIPv6;
					if (!condition)
					{
						ReceiveEndPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
					}
					else
					{
						ReceiveEndPoint = new IPEndPoint(IPAddress.Any, 0);
					}
					condition = !capturePacketInfo;
					if (!condition)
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
					QuicException error = new QuicException(innerException);
					OnError(error.M(), error.GetDescription());
				}
			}
		}


		private void OnReceiveComplete(IAsyncResult _ar)
		{
			bool lockTaken = false;
			object obj3 = null;
			bool condition;
			try
			{
				Monitor.Enter(obj3 = R, ref lockTaken);
				if (_ar.AsyncState != ActiveSocket)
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
						num = ActiveSocket.EndReceiveMessageFrom(_ar, ref socketFlags, ref ReceiveEndPoint, out ipPacketInformation);
						destinationAddress = ipPacketInformation.Address;
					}
					else
					{
						num = ActiveSocket.EndReceiveFrom(_ar, ref ReceiveEndPoint);
					}
					while (!eventsEnabled)
					{
						DictionaryUtil.c(R, 100);
						if (_ar.AsyncState != ActiveSocket)
						{
							return;
						}
					}
					byte[] array = new byte[num];
					Array.Copy(receiveBuffer, 0, array, 0, num);
					W(num);
					IPEndPoint iPEndPoint = (IPEndPoint)ReceiveEndPoint;
					string address = iPEndPoint.Address.ToString();
					int port = iPEndPoint.Port;
					OnDataReceived(array, address, port);
					if (_ar.AsyncState != ActiveSocket)
					{
						return;
					}
				}
				catch (Exception innerException)
				{
					condition = !(innerException is SocketException);
					if (!condition)
					{
						int errorCode = ((SocketException)innerException).ErrorCode;
						switch (errorCode)
						{
							case 10035:
							case 10038:
								break;
							case 10054:
								RaiseError(errorCode, "Destination unreachable (service unavailable?).");
								break;
							default:
								RaiseError(errorCode, "Winsock error in recv(): " + innerException.Message);
								break;
						}
					}
				}
				BeginReceive();
			}
			finally
			{
				condition = !lockTaken;
				if (!condition)
				{
					Monitor.Exit(obj3);
				}
			}
		}


		public virtual void RaiseError(int _ecode, string _emsg)
		{
			OnError(_ecode, _emsg);
		}


		public virtual void OnDataReceived(byte[] _b, string _address, int _port)
		{
		}


		public virtual void OnSendReady()
		{
		}


		public override void OnError(int error, string desc)
		{
		}

		#endregion
	}
}
