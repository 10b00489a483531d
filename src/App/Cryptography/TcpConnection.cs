/*
 * Manages one TCP socket for an owning connection. It keeps the remote and local host, port, IP
 * version and socket option settings until a socket exists, and host and port setters throw once
 * one does. Host names are resolved on pool threads while the calling thread pumps
 * Owner.DoEvents(). ConnectSocket picks the addresses, sometimes through a DualStackConnector
 * trial, creates the socket and queues ConnectWorker, which binds and connects; OnConnected then
 * applies the stored options and starts reading through ProcessReceived. Receives run one at a
 * time through BeginReceive and OnReceive. SendData loops over Socket.Send, waiting for
 * writability with Poll or PollWritable. The socket, pendingError, writable and readyToReceive are
 * shared across these threads under SyncRoot.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;
using System.Text;

namespace App.Cryptography
{
    /// <summary>
    /// Holds settings in fields while no socket exists and pushes them onto the socket when it
    /// connects. Live getters prefer the socket's endpoints, and the fields are the fallback.
    /// </summary>
    internal sealed class TcpConnection : SocketConnectionBase, ISocketConnection
    {
        /// <summary>
        /// Identifies the current remote lookup. ResolveRemoteHost ignores any work item whose
        /// state is not this exact object, so a lookup queued for an earlier name cannot overwrite
        /// the result.
        /// </summary>
        private object remoteResolveToken = null;
        private IPAddress remoteAddress = null;
        /// <summary>
        /// Same role as remoteResolveToken for local lookups; ResolveLocalHost returns at once when
        /// its state differs from this object.
        /// </summary>
        private object localResolveToken = null;
        private IPAddress localAddress = null;
        /// <summary>
        /// Exists only after SetIPVersion(3); ConnectSocket and ConnectWorker use it only when
        /// GetIPVersion() is 3.
        /// </summary>
        private DualStackConnector dualStackConnector = null;
        private string remoteHostName = "";
        private int remotePort = 0;
        /// <summary>
        /// isIPv6 chooses the address family for wildcard local addresses and for picking among
        /// resolved addresses. SetIPVersion sets it true for versions 1 and 2, and version 2 later
        /// lets the resolved remote address decide it.
        /// </summary>
        private bool isIPv6 = false;
        /// <summary>
        /// Ranges 0 to 3, enforced by SetIPVersion. SetUseIPv6 writes only 0 or 1.
        /// </summary>
        private int ipVersion = 0;
        private string localHostName = "";
        private int localPort = 0;
        /// <summary>
        /// Default buffers depend on NtlmProviderBase.GetFrameworkGeneration(): 64 KB when it is below 6, otherwise 1 MB
        /// for receive and 256 KB for send.
        /// </summary>
        private int receiveBufferSize = NtlmProviderBase.GetFrameworkGeneration() < 6 ? 65536 : 1048576;
        private int sendBufferSize = NtlmProviderBase.GetFrameworkGeneration() < 6 ? 65536 : 262144;
        /// <summary>
        /// lingerEnabled and lingerTime together choose the LingerOption built in SetLingerEnabled
        /// and ApplySocketOptions. lingerTime 0 with linger enabled turns lingering off; a nonzero
        /// time lingers for that many seconds.
        /// </summary>
        private bool lingerEnabled = true;
        private int lingerTime = 0;
        private bool noDelay = false;
        private bool keepAliveEnabled = false;
        private int keepAliveTime = 0;
        private int keepAliveInterval = 0;
        /// <summary>
        /// True from the start of ConnectWorker until OnConnected runs. While it is true and the
        /// socket is not yet connected, DisconnectSocket skips both Shutdown calls and only closes
        /// the socket.
        /// </summary>
        private bool connectPending = false;
        /// <summary>
        /// These delegates are built once in the constructor, so every BeginReceive and queued work
        /// item reuses the same instances.
        /// </summary>
        private AsyncCallback receiveCallback = null;
        private WaitCallback resolveRemoteCallback = null;
        private WaitCallback resolveLocalCallback = null;
        private WaitCallback pollWriteCallback = null;
        private WaitCallback connectCallback = null;

        /// <summary>
        /// Passed to Socket.Poll in SendData, which counts in microseconds, so the default 1000
        /// waits 1 ms per poll.
        /// </summary>
        public int SelectTimeout = 1000;

        /// <summary>
        /// With a positive value, SendData waits through Owner.WaitForTimeout(SendTimeout) between
        /// polls. The default -1, or any value at or below zero, pumps Owner.DoEvents() instead.
        /// </summary>
        public int SendTimeout = -1;

        /// <summary>
        /// Adds no behaviour of its own and passes the call straight to the base class.
        /// </summary>
        public override void Close(bool disposing)
        {
            base.Close(disposing);
        }

        /// <summary>
        /// A live socket's endpoint gives the connected address, so after a name was set this
        /// returns the resolved address rather than the name. Without a socket, the stored name or
        /// literal comes back unchanged, and "" when none was set.
        /// </summary>
        public string GetRemoteHost()
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.RemoteEndPoint != null)
                {
                    try
                    {
                        // A failed cast or a disposed socket surfaces as ErrorCodeException rather
                        // than the raw exception.
                        return ((IPEndPoint)socket.RemoteEndPoint).Address.ToString();
                    }
                    catch (Exception e)
                    {
                        throw new ErrorCodeException(e);
                    }
                }

                return remoteHostName;
            }
        }

        /// <summary>
        /// Accepts a literal address or a host name, and only while no socket exists. Null and ""
        /// both clear the host and leave remoteAddress null, which makes ConnectSocket fail with
        /// 102.
        /// </summary>
        public void SetRemoteHost(string remoteHost)
        {
            lock (SyncRoot)
            {
                if (socket != null)
                {
                    throw new ErrorCodeException(101, "Cannot change the RemoteHost at this time. A connection is in progress.");
                }

                remoteHostName = remoteHost != null ? remoteHost : "";
                remoteAddress = null;
                if (remoteHostName.Length == 0)
                    return;
                if (!IPAddress.TryParse(remoteHostName, out remoteAddress))
                {
                    remoteAddress = null;
                    // A fresh token for each call makes any lookup still queued from an earlier
                    // call return without effect in ResolveRemoteHost.
                    remoteResolveToken = new object();
                    try
                    {
                        Owner.ResetConnectPhase();
                        ThreadPool.QueueUserWorkItem(resolveRemoteCallback, remoteResolveToken);
                        // The name is resolved on a pool thread while this thread pumps Owner.DoEvents();
                        // ResolveRemoteHost sets remoteAddress and pulses SyncRoot. The loop ends only
                        // when an address is set, even if resolution fails.
                        while (remoteAddress == null)
                        {
                            Owner.DoEvents();
                        }
                    }
                    finally
                    {
                        // After the wait, clearing the token makes a late ResolveRemoteHost run
                        // for this request return without changing any state.
                        remoteResolveToken = null;
                    }
                    return;
                }
                if (ipVersion == 2)
                {
                    isIPv6 = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6;
                    if (localAddress != null && localAddress.AddressFamily != remoteAddress.AddressFamily)
                    {
                        localAddress = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the connected port from a live socket, otherwise the stored remotePort, which is
        /// 0 until SetRemotePort is called.
        /// </summary>
        public int GetRemotePort()
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.RemoteEndPoint != null)
                {
                    try
                    {
                        return ((IPEndPoint)socket.RemoteEndPoint).Port;
                    }
                    catch (Exception e)
                    {
                        throw new ErrorCodeException(e);
                    }
                }

                return remotePort;
            }
        }

        /// <summary>
        /// The fallback order is the socket's local address, then the stored localHostName, then
        /// Dns.GetHostName(). The last of these is the machine's name, not an address.
        /// </summary>
        public string GetLocalHost()
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.LocalEndPoint != null)
                {
                    try
                    {
                        return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
                    }
                    catch (Exception e)
                    {
                        throw new ErrorCodeException(e);
                    }
                }

                if (localHostName.Length > 0)
                {
                    return localHostName;
                }

                return Dns.GetHostName();
            }
        }

        /// <summary>
        /// Resolves a name through ResolveLocalHost with the same token scheme as SetRemoteHost.
        /// Unlike SetRemoteHost, it never changes isIPv6 here, even in version 2 mode.
        /// </summary>
        public void SetLocalHost(string localHost)
        {
            lock (SyncRoot)
            {
                if (socket != null)
                {
                    throw new ErrorCodeException(1119, "Cannot change the LocalHost at this time. A connection is in progress.");
                }

                if (localHost == null)
                {
                    localHost = "";
                }
                localHostName = localHost;
                // Clearing localAddress first means "" leaves it null, and ConnectSocket later
                // substitutes the wildcard of the current family.
                localAddress = null;
                if (localHostName.Length == 0)
                    return;
                if (!IPAddress.TryParse(localHostName, out localAddress))
                {
                    localResolveToken = new object();
                    try
                    {
                        Owner.ResetConnectPhase();
                        ThreadPool.QueueUserWorkItem(resolveLocalCallback, localResolveToken);
                        // This loop also ends when resolution stores an error in LookupError, so a failed
                        // local lookup returns with localAddress still null.
                        while (localAddress == null && ((ConnectionBase)Owner).LookupError == null)
                        {
                            Owner.DoEvents();
                        }
                    }
                    finally
                    {
                        localResolveToken = null;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the bound port of a live socket, which can differ from the stored localPort when
        /// that was 0.
        /// </summary>
        public int GetLocalPort()
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.LocalEndPoint != null)
                {
                    try
                    {
                        return ((IPEndPoint)socket.LocalEndPoint).Port;
                    }
                    catch (Exception e)
                    {
                        throw new ErrorCodeException(e);
                    }
                }

                return localPort;
            }
        }

        /// <summary>
        /// Stores any integer with no range check. An out-of-range port only fails later, when
        /// ConnectWorker builds the IPEndPoint, and that failure is stored as a 700 connection
        /// error.
        /// </summary>
        public void SetRemotePort(int remotePort)
        {
            lock (SyncRoot)
            {
                if (socket == null)
                    this.remotePort = remotePort;
                else
                {
                    string message = "Cannot change the RemotePort at this time. A connection is in progress.";
                    throw new ErrorCodeException(100, message);
                }
            }
        }

        /// <summary>
        /// Port 0 lets the connect path choose: it picks a privileged port range when
        /// UsePrivilegedPort() holds, otherwise it binds to port 0.
        /// </summary>
        public void SetLocalPort(int localPort)
        {
            lock (SyncRoot)
            {
                if (socket != null)
                {
                    string message = "Cannot change the LocalPort at this time. A connection is in progress.";
                    throw new ErrorCodeException(106, message);
                }
                this.localPort = localPort;
            }
        }

        /// <summary>
        /// Unlike SetIPVersion, this neither locks nor touches dualStackConnector. Switching from
        /// version 3 to 0 or 1 leaves the connector in place, but it is then unused.
        /// </summary>
        public void SetUseIPv6(bool useIPv6)
        {
            isIPv6 = useIPv6;
            ipVersion = (useIPv6 ? 1 : 0);
        }

        public bool GetUseIPv6()
        {
            return isIPv6;
        }

        /// <summary>
        /// For example, version 2 sets isIPv6 true until a remote address decides it, while 3 sets
        /// it false and replaces the connector with a new one, discarding earlier dual-stack
        /// results.
        /// </summary>
        public void SetIPVersion(int version)
        {
            if (version < 0 || version > 3)
            {
                throw new Exception("Invalid IPVersion value.");
            }
            ipVersion = version;
            isIPv6 = (ipVersion == 1 || ipVersion == 2);
            dualStackConnector = (ipVersion == 3) ? new DualStackConnector() : null;
        }

        public int GetIPVersion()
        {
            return ipVersion;
        }

        /// <summary>
        /// Reports the allocated receiveBuffer array, which only ResizeReceiveBuffer changes. It
        /// can therefore differ from GetReceiveBufferSize after SetReceiveBufferSize.
        /// </summary>
        public int GetReceiveBufferLength()
        {
            lock (SyncRoot)
            {
                return receiveBuffer.Length;
            }
        }

        /// <summary>
        /// Reallocates both receiveBuffer and rawBuffer at newSize, discarding any unread bytes
        /// they held, and is refused only while a socket is connected.
        /// </summary>
        public void ResizeReceiveBuffer(int newSize)
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.Connected)
                {
                    throw new ErrorCodeException(0, "Cannot change the RecvBufferSize at this time. A connection is in progress.");
                }

                if (socket != null)
                {
                    // A socket that exists but is not connected yet gets the kernel receive buffer
                    // option at once; any error from that call propagates.
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, newSize);
                }
                receiveBufferSize = newSize;
                receiveBuffer = new byte[newSize];
                rawBuffer = new byte[newSize];
            }
        }

        /// <summary>
        /// Changes only the kernel buffer option and the stored size, never the arrays. Values of
        /// 2048 or less, and any option error, are kept silently. ApplySocketOptions reapplies the
        /// stored value at the next connect, and there a 1024 would again be skipped.
        /// </summary>
        public void SetReceiveBufferSize(int newSize)
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.Connected)
                {
                    try
                    {
                        if (newSize > 2048)
                        {
                            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, newSize);
                        }
                    }
                    catch { }
                }
                receiveBufferSize = newSize;
            }
        }

        public int GetReceiveBufferSize()
        {
            lock (SyncRoot)
            {
                return receiveBufferSize;
            }
        }

        /// <summary>
        /// Same rules as SetReceiveBufferSize for the send buffer. A value above 2048 is applied to
        /// a connected socket, errors are ignored, and the value is always stored for
        /// ApplySocketOptions.
        /// </summary>
        public void SetSendBufferSize(int newSize)
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.Connected)
                {
                    try
                    {
                        if (newSize > 2048)
                        {
                            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, newSize);
                        }
                    }
                    catch { }
                }
                sendBufferSize = newSize;
            }
        }

        public int GetSendBufferSize()
        {
            lock (SyncRoot)
            {
                return sendBufferSize;
            }
        }

        /// <summary>
        /// Keeps no field, so a call made before a socket exists is dropped and is not reapplied
        /// when the connection is made.
        /// </summary>
        public void SetOutOfBandInline(bool inline)
        {
            lock (SyncRoot)
            {
                if (!HasSocket())
                {
                    return;
                }
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline, inline ? (1) : (0));
                }
                catch (Exception e)
                {
                    string message = "Could not set OutOfBand: " + e.Message;
                    throw new ErrorCodeException(202, message);
                }
            }
        }

        /// <summary>
        /// Reads the live option; with no socket it reports false whatever was requested earlier.
        /// </summary>
        public bool GetOutOfBandInline()
        {
            lock (SyncRoot)
            {
                if (!HasSocket())
                {
                    return false;
                }
                return (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.OutOfBandInline) != 0;
            }
        }

        /// <summary>
        /// Applies the option to a connected socket and swallows errors. The flag is stored either
        /// way, so ApplySocketOptions uses it at the next connect.
        /// </summary>
        public void SetLingerEnabled(bool enabled)
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.Connected)
                {
                    try
                    {
                        Object linger = null;
                        if (enabled)
                        {
                            // Enabled with time 0 maps to LingerOption(false, 0), where Close
                            // returns at once and the stack finishes the close in the background.
                            if (lingerTime == 0)
                            {
                                LingerOption lingerOpt = new LingerOption(false, 0);
                                linger = lingerOpt;
                            }
                            else
                            {
                                // Enabled with a nonzero time, for example 5, builds
                                // LingerOption(true, 5), and Close then waits up to 5 seconds for
                                // unsent data.
                                LingerOption lingerOpt = new LingerOption(true, lingerTime);
                                linger = lingerOpt;
                            }
                        }
                        else
                        {
                            // Disabled maps to lingering with a zero timeout, which makes Close
                            // reset the connection instead of closing it gracefully.
                            LingerOption lingerOpt = new LingerOption(true, 0);
                            linger = lingerOpt;
                        }
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, linger);
                    }
                    catch { }
                }

                lingerEnabled = enabled;
            }
        }

        public bool GetLingerEnabled()
        {
            lock (SyncRoot)
            {
                return lingerEnabled;
            }
        }

        /// <summary>
        /// Writes the time without the lock, then reapplies the current enabled flag so a connected
        /// socket picks up the new time at once.
        /// </summary>
        public void SetLingerTime(int time)
        {
            lingerTime = time;
            SetLingerEnabled(lingerEnabled);
        }

        public int GetLingerTime()
        {
            lock (SyncRoot)
            {
                return lingerTime;
            }
        }

        public void SetKeepAlive(bool keepAlive)
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.Connected)
                {
                    try
                    {
                        // KeepAliveValues takes three 32-bit values: on flag, idle time and
                        // interval in ms. A zero time gives 7200000 (two hours) and a zero
                        // interval gives 1000. Without IsWindowsNT() or a custom value, only the plain
                        // on/off option is set.
                        if (ConnectionBase.IsWindowsNT() && keepAlive && (keepAliveTime > 0 || keepAliveInterval > 0))
                        {
                            // The 12-byte input holds three uint values in machine byte order. For
                            // example, keepAliveTime 30000 and interval 0 give the values 1, 30000
                            // and 1000.
                            byte[] bytes = new byte[12];
                            BitConverter.GetBytes((uint)(keepAlive ? 1 : 0)).CopyTo(bytes, 0);
                            BitConverter.GetBytes((uint)(keepAliveTime > 0 ? keepAliveTime : 7200000)).CopyTo(bytes, 4);
                            BitConverter.GetBytes((uint)(keepAliveInterval > 0 ? keepAliveInterval : 1000)).CopyTo(bytes, 8);
                            socket.IOControl(IOControlCode.KeepAliveValues, bytes, null);
                        }
                        else
                        {
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, keepAlive ? (1) : (0));
                        }
                    }
                    catch { }
                }

                // Stored even when applying failed or no socket exists; ApplySocketOptions calls
                // SetKeepAlive again after connecting.
                keepAliveEnabled = keepAlive;
            }
        }

        public bool GetKeepAlive()
        {
            lock (SyncRoot)
            {
                return keepAliveEnabled;
            }
        }

        /// <summary>
        /// A positive time turns keep-alive on. Time 0 keeps it on if the interval is positive or
        /// keep-alive was already enabled, so a zero alone never switches it off.
        /// </summary>
        public void SetKeepAliveTime(int time)
        {
            lock (SyncRoot)
            {
                keepAliveTime = time;
                SetKeepAlive(time > 0 || keepAliveInterval > 0 || keepAliveEnabled);
            }
        }

        public int GetKeepAliveTime()
        {
            lock (SyncRoot)
            {
                return keepAliveTime;
            }
        }

        /// <summary>
        /// Mirrors SetKeepAliveTime. For example, interval 5000 with time 0 still turns keep-alive
        /// on and applies a 7200000 ms idle time.
        /// </summary>
        public void SetKeepAliveInterval(int time)
        {
            lock (SyncRoot)
            {
                keepAliveInterval = time;
                SetKeepAlive(keepAliveTime > 0 || time > 0 || keepAliveEnabled);
            }
        }

        public int GetKeepAliveInterval()
        {
            lock (SyncRoot)
            {
                return keepAliveInterval;
            }
        }

        /// <summary>
        /// Applies the value to a connected socket through the TCP-level option shown and swallows
        /// failures. It is always stored, so ApplySocketOptions applies it again at connect.
        /// </summary>
        public void SetNoDelay(bool noDelay)
        {
            lock (SyncRoot)
            {
                if (socket != null && socket.Connected)
                {
                    try
                    {
                        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, noDelay);
                    }
                    catch { }
                }

                this.noDelay = noDelay;
            }
        }

        public bool GetNoDelay()
        {
            lock (SyncRoot)
            {
                return noDelay;
            }
        }

        /// <summary>
        /// Applies the mode to the socket only when HasSocket() reports one; blockingMode is kept
        /// for ApplySocketOptions, which sets Socket.Blocking first after connecting.
        /// </summary>
        public void SetBlocking(bool blocking)
        {
            lock (SyncRoot)
            {
                if (HasSocket())
                {
                    socket.Blocking = blocking;
                }

                blockingMode = blocking;
            }
        }

        /// <summary>
        /// Checks socket directly rather than HasSocket(), so any existing socket's actual mode
        /// wins over the stored flag.
        /// </summary>
        public bool GetBlocking()
        {
            lock (SyncRoot)
            {
                if (socket != null)
                {
                    return socket.Blocking;
                }

                return blockingMode;
            }
        }

        public override void BeginReceive()
        {
            // readyToReceive stays true only while no receive is pending, so at most one BeginReceive runs at a
            // time.
            if (!readyToReceive)
            {
                return;
            }
            // MakeRoom() gives the space available at readEnd; zero or less leaves readyToReceive
            // unchanged and starts no receive.
            int bufLen = MakeRoom();
            if (bufLen <= 0)
            {
                return;
            }
            readyToReceive = false;
            byte[] buf = receiveBuffer;
            // Without secureChannel, bytes land directly in receiveBuffer after the data already
            // there.
            int offset = readEnd;
            if (secureChannel != null)
            {
                // When secureChannel already holds processed data, it is delivered at once without a socket
                // read, and ProcessReceived() schedules the next receive.
                if (secureChannel.HasPlaintext())
                {
                    int bytes = secureChannel.ReadPlaintext(buf, offset, bufLen);
                    Owner.RecordData(1, buf, offset, bytes);
                    // readEnd moves past the delivered bytes before ProcessReceived runs, so it
                    // sees them as buffered input.
                    readEnd = Advance(readEnd, bytes);
                    readyToReceive = true;
                    ProcessReceived();
                    return;
                }
                // With secureChannel present, raw bytes go to the separate rawBuffer buffer from offset 0, so receiveBuffer
                // keeps only processed data.
                buf = rawBuffer;
                offset = 0;
                bufLen = rawBuffer.Length;
            }
            try
            {
                // The socket is passed as the async state, and OnReceive compares it to the
                // current socket to drop completions from a replaced connection.
                socket.BeginReceive(buf, offset, bufLen, SocketFlags.None, receiveCallback, socket);
            }
            catch (Exception ex)
            {
                // The failure is recorded with RecordCloseError. When bjf holds and
                // IsSocketConnected() still reports a connection, r is set; otherwise the
                // connection is closed through CloseAndNotify. readyToReceive stays false either
                // way.
                RecordCloseError(new ErrorCodeException(ex));
                try
                {
                    if (bjf && IsSocketConnected())
                    {
                        r = true;
                    }
                    else
                    {
                        CloseAndNotify(false, false);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Sends the whole array synchronously with the OutOfBand flag. Null or empty data, or no
        /// socket, returns silently; a send failure becomes ErrorCodeException code 0.
        /// </summary>
        public void SendOutOfBandData(byte[] data)
        {
            if (data != null && data.Length > 0 && HasSocket())
            {
                try
                {
                    socket.Send(data, 0, data.Length, SocketFlags.OutOfBand);
                }
                catch (Exception ex)
                {
                    string message = "Error sending TCP urgent data: " + ex.Message;
                    throw new ErrorCodeException(0, message);
                }
            }
        }

        /// <summary>
        /// Loops until size bytes are sent or, in non-blocking mode, after one send. Each pass
        /// waits under SyncRoot until the socket can be written, then calls Socket.Send outside the
        /// lock. The per-call count goes to lastSendCount and the running totals to totalBytesSent
        /// and lastSendTime.
        /// </summary>
        public override void SendData(byte[] data, int offset, int size, int mode, bool blocking)
        {
            // lastSendCount counts the bytes sent by this call and starts at zero for each call.
            lastSendCount = 0;
            try
            {
                sending = true;
                // sendingThread and sending let DisconnectSocket wait for a send in progress on
                // another thread before shutting down the send side.
                sendingThread = DictionaryUtil.CurrentThread();
                // lastSocket pins the socket present at entry. If a disconnect or reconnect
                // replaces it mid-send, the 1117 check below throws rather than writing the rest
                // into another connection.
                Socket lastSocket = socket;
                while (size > 0)
                {
                    lock (SyncRoot)
                    {
                        // Waits for writability only in blocking mode and only while the same
                        // socket is in use; a pending error in pendingError or a socket swap ends the wait
                        // at once.
                        while (pendingError == null && blocking && socket != null && lastSocket == socket)
                        {
                            if (socket.Poll(SelectTimeout, SelectMode.SelectWrite))
                            {
                                break;
                            }
                            if (this.SendTimeout > 0)
                            {
                                Owner.WaitForTimeout(this.SendTimeout);
                            }
                            else
                            {
                                Owner.DoEvents();
                            }
                        }
                        if (pendingError != null)
                        {
                            throw pendingError;
                        }
                        ThrottleSend();
                        if (lastSocket != socket || socket == null)
                        {
                            throw new ErrorCodeException(1117, "Action impossible while not connected.");
                        }
                    }
                    int bytes;
                    try
                    {
                        // The send runs outside SyncRoot so receive callbacks and PollWritable can
                        // take the lock while it blocks.
                        bytes = socket.Send(data, offset, size, SocketFlags.None);
                        Owner.RecordBytesSent(bytes);
                        if (mode != 1)
                        {
                            // For example, with a 100-byte array, offset 0 and 60 bytes sent, only
                            // a 60-byte copy is reported; when the whole array went out, it is
                            // passed as is. Mode 1 skips the report entirely.
                            byte[] sent = (bytes < data.Length ? PacketUtil.SubArray(data, offset, bytes) : data);
                            ReportDataOut(bytes, sent);
                        }
                        lastSendCount += bytes;
                        offset += bytes;
                        size -= bytes;
                        lock (SyncRoot)
                        {
                            lastSendTime = SystemClock.CurrentTimeMillis();
                            totalBytesSent += bytes;
                        }
                        // In non-blocking mode a single partial send is enough; the count sent so
                        // far is left in lastSendCount.
                        if (!blocking)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only 10035 (WSAEWOULDBLOCK) is retried. Any other error, or a non-socket
                        // exception, disconnects a still-connected socket, calls OnSendFailed and
                        // rethrows it wrapped.
                        if (!(ex is SocketException) || ErrorCodeException.GetSocketErrorCode(ex) != 10035)
                        {
                            ErrorCodeException error = new ErrorCodeException(ex);
                            lock (SyncRoot)
                            {
                                sending = false;
                                if (socket != null && socket.Connected)
                                {
                                    DisconnectSocket();
                                    OnSendFailed(error);
                                }
                            }
                            throw error;
                        }
                        lock (SyncRoot)
                        {
                            // pollable carries the blocking flag, telling PollWritable whether a
                            // sender is waiting here or whether OnWritable must be raised instead.
                            ConnectionWaitState pollState = new ConnectionWaitState(socket, blocking);
                            ThreadPool.QueueUserWorkItem(pollWriteCallback, pollState);
                            if (!blocking)
                            {
                                OnSendWouldBlock();
                                // In non-blocking mode the poll is still queued before throwing
                                // 135, so the caller learns through OnWritable when it may send
                                // again.
                                throw new ErrorCodeException(135, "Operation would block.");
                            }
                            // PollWritable sets writable once the socket can accept data; writable is
                            // cleared here so the next would-block waits again.
                            while (!writable)
                            {
                                try
                                {
                                    Owner.DoEvents();
                                }
                                catch (Exception e)
                                {
                                    // If pumping fails, pollable is cleared so PollWritable knows
                                    // no sender waits and raises OnWritable itself.
                                    pollState.pollable = false;
                                    throw e;
                                }
                            }
                            writable = false;
                        }
                    }
                }
                // Reached only after the loop ends normally; it leaves writable set for the next
                // SendData call.
                writable = true;
            }
            finally
            {
                sending = false;
                sendingThread = null;
            }
        }

        /// <summary>
        /// Clears the lookup error, read indices and connectState before every attempt. A missing
        /// remoteAddress fails with 102, whose message depends on Owner.NeedsFirewall().
        /// </summary>
        protected override void ConnectSocket()
        {
            ((ConnectionBase)Owner).LookupError = null;
            readStart = scanFrom = readEnd = 0;
            connectState = 0;
            if (remoteAddress == null)
            {
                if (!Owner.NeedsFirewall())
                {
                    throw new ErrorCodeException(102, "The RemoteHost address is invalid.");
                }
                else
                {
                    throw new ErrorCodeException(102, "The FirewallHost address is invalid.");
                }
            }
            // A missing local address becomes the wildcard of the current family.
            if (localAddress == null)
            {
                localAddress = isIPv6 ? IPAddress.IPv6Any : IPAddress.Any;
            }
            // Only the wildcards are adjusted to match isIPv6, so IPv6Any with isIPv6 false
            // becomes Any. A specific local address is left unchanged even if its family differs.
            if (localAddress == IPAddress.IPv6Any && !isIPv6)
            {
                localAddress = IPAddress.Any;
            }
            else if (localAddress == IPAddress.Any && isIPv6)
            {
                localAddress = IPAddress.IPv6Any;
            }

            // A socket handed in through pendingSocket is used as it is and skips family selection and the
            // ReuseAddress option.
            if (pendingSocket != null)
            {
                socket = pendingSocket;
                pendingSocket = null;
            }
            else
            {
                // Happy Eyeballs
                if (GetIPVersion() == 3)
                {
                    Owner.NotifyProgress(3, "HappyEyeballs: Local Address: " + localHostName + ", Remote Address: " + remoteHostName, "Info");
                    dualStackConnector.SetHosts(localHostName, remoteHostName);
                    // IsSucceeded() holds after SetHosts saw literal addresses or after an earlier
                    // connect in this mode succeeded. In that case the addresses bound by an
                    // earlier successful TryConnect, if any, replace the current ones.
                    if (dualStackConnector.IsSucceeded())
                    {
                        if (dualStackConnector.GetBoundRemoteAddress() != null)
                        {
                            remoteAddress = dualStackConnector.GetBoundRemoteAddress();
                            localAddress = dualStackConnector.GetBoundLocalAddress();
                        }
                        Owner.NotifyProgress(3, "HappyEyeballs: Connect to remote host with " + (dualStackConnector.IsIPv6Connected() ? "IPv6" : "IPv4"), "Info");
                    }
                    else
                    {
                        // The trial connect goes over IPv6; a null result falls back to resolving
                        // both hosts again with DictionaryUtil.ResolveAddress(..., false), and a failure there
                        // leaves the earlier addresses in place.
                        socket = dualStackConnector.TryConnect(localPort, remotePort, GetShareLocalPort());
                        if (socket == null)
                        {
                            Owner.NotifyProgress(3, "HappyEyeballs: Failed to connected to remote host with IPv6", "Info");
                            try
                            {
                                IPAddress Local = PacketUtil.HasNoText(localHostName) ? IPAddress.Any : DictionaryUtil.ResolveAddress(localHostName, false);
                                IPAddress resolvedRemote = DictionaryUtil.ResolveAddress(remoteHostName, false);
                                remoteAddress = resolvedRemote;
                                localAddress = Local;
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            Owner.NotifyProgress(3, "HappyEyeballs: Connected to remote host with IPv6 successfully", "Info");
                        }
                    }
                }
                // A new socket in the remote address's family is created unless TryConnect
                // returned a connected one.
                if (socket == null || !socket.Connected)
                {
                    socket = new Socket(remoteAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                }
                // GetShareLocalPort() applies ReuseAddress before the bind in ConnectWorker.
                if (GetShareLocalPort())
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
                }
            }
            // A socket already connected by TryConnect goes straight to OnConnected on this
            // thread. Otherwise ConnectWorker binds and connects on a pool thread, with the socket
            // as its state.
            if (!socket.Connected)
            {
                ThreadPool.QueueUserWorkItem(connectCallback, socket);
            }
            else
            {
                OnConnected(socket);
            }
        }

        /// <summary>
        /// Runs on a pool thread. It binds and connects synchronously and never throws: every
        /// failure lands in pendingError, OnConnected reports it, and in version 3 mode the outcome
        /// is recorded in dualStackConnector.
        /// </summary>
        private void ConnectWorker(object state)
        {
            // OnConnected clears pendingError once it has reported a failed connect, so the Happy Eyeballs
            // check below reads the error kept here.
            ErrorCodeException connectError = null;
            lock (SyncRoot)
            {
                // A socket replaced or closed since the work item was queued makes this run a
                // no-op.
                if (state != socket)
                    return;
                connectPending = true;
            }
            try
            {
                if (!socket.Connected)
                {
                    if (localPort == 0 && UsePrivilegedPort())
                    {
                        bool bound = false;
                        // With no local port and UsePrivilegedPort() set, binding tries ports from a start
                        // between 512 and 811 (time modulo 300) up to 999; a start of 700 gives at
                        // most 300 tries, from 700 to 999.
                        int port = 512 + (int)(SystemClock.CurrentTimeMillis() % 300);
                        while (!bound && port < 1000)
                        {
                            try
                            {
                                socket.Bind(new IPEndPoint(localAddress, port));
                                bound = true;
                            }
                            catch (SocketException)
                            {
                                // address in use...
                                Owner.RecordBytesSent(0);
                            }
                            // The port advances after each attempt, and a successful bind stops
                            // the loop on the next check; if none of the ports through 999 binds,
                            // the 5001 error follows.
                            ++port;
                        }
                        if (!bound)
                        {
                            pendingError = new ErrorCodeException(5001, "All addresses are in use at this moment.");
                        }
                    }
                    else
                    {
                        try
                        {
                            socket.Bind(new IPEndPoint(localAddress, localPort));
                        }
                        catch (Exception ex)
                        {
                            // A bind failure on port 0 is ignored when ConnectionBase.IsMono() holds,
                            // so Connect can still bind implicitly; an explicit local port must
                            // bind or the connect fails.
                            if (!ConnectionBase.IsMono() || localPort != 0)
                            {
                                if (localPort == 0)
                                {
                                    pendingError = new ErrorCodeException(ex, 5001, String.Format("Could not bind to LocalAddress ({0}). Error: {1}", localAddress, ex.Message));
                                }
                                else
                                {
                                    pendingError = new ErrorCodeException(ex, 5001, String.Format("Could not bind to LocalAddress or LocalPort ({0}:{1}). Error: {2}", localAddress, localPort, ex.Message));
                                }
                            }
                        }
                    }
                    // Connect is attempted only when binding set no error; a failure is stored in
                    // pendingError and reported through OnConnected instead of being thrown on the pool
                    // thread.
                    if (pendingError == null)
                    {
                        try
                        {
                            socket.Connect(new IPEndPoint(remoteAddress, remotePort));
                        }
                        catch (Exception ex)
                        {
                            pendingError = new ErrorCodeException(ex, 700, "Connection failed: " + ex.Message);
                        }
                    }
                }
                // pieceBuffer gets its own array sized like receiveBuffer only when
                // Owner.reduceMemoryAllocation is set, and is null otherwise.
                pieceBuffer = Owner.reduceMemoryAllocation ? new byte[receiveBuffer.Length] : null;
                connectError = pendingError;
                OnConnected(socket);
            }
            catch
            {
            }
            // In version 3 mode a success marks the connector as succeeded and records the family
            // used, so the next ConnectSocket can skip the trial. A failure resets the connector
            // so SetHosts evaluates the hosts again.
            if (GetIPVersion() == 3)
            {
                if (connectError == null)
                {
                    dualStackConnector.SetSucceeded(true);
                    dualStackConnector.SetIPv6Connected(remoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
                    Owner.NotifyProgress(3, "HappyEyeballs: Connected to remote host with " + (dualStackConnector.IsIPv6Connected() ? "IPv6" : "IPv4") + " successfully", "Info");
                    
                }
                else
                {
                    Owner.NotifyProgress(3, "Failed to connect to the remote host", "Info");                
                    dualStackConnector.Reset();
                }
            }
        }

        /// <summary>
        /// Called from OnConnected under SyncRoot. Each option is applied in its own try block;
        /// when one fails, its current value is read back into the field where possible, so the
        /// getters reflect what the socket actually has.
        /// </summary>
        private void ApplySocketOptions()
        {
            socket.Blocking = blockingMode;
            try
            {
                socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug, noDelay ? 1 : 0);
            }
            catch
            {
                try
                {
                    noDelay = ((int)socket.GetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.Debug) == 1);
                }
                catch
                {
                }
            }
            try
            {
                // SetKeepAlive takes SyncRoot again, which is allowed because the lock is
                // re-entrant on the same thread, and it applies the option because the socket is
                // connected by now.
                SetKeepAlive(keepAliveEnabled);
            }
            catch
            {
                try
                {
                    keepAliveEnabled = ((int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive) == 1);
                }
                catch
                {
                }
            }
            try
            {
                // The same 2048-byte threshold as SetReceiveBufferSize applies, so smaller stored
                // sizes leave the system default in place.
                if (receiveBufferSize > 2048)
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, receiveBufferSize);
                }
            }
            catch
            {
                try
                {
                    receiveBufferSize = (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
                }
                catch
                {
                }
            }
            try
            {
                if (sendBufferSize > 2048)
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, sendBufferSize);
                }
            }
            catch
            {
                try
                {
                    sendBufferSize = (int)socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
                }
                catch
                {
                }
            }

            // Builds the LingerOption with the same three cases as SetLingerEnabled.
            LingerOption linger = null;
            try
            {
                if (lingerEnabled)
                {
                    if (lingerTime == 0)
                    {
                        LingerOption lingerOpt = new LingerOption(false, 0);
                        linger = lingerOpt;
                    }
                    else
                    {
                        LingerOption lingerOpt = new LingerOption(true, lingerTime);
                        linger = lingerOpt;
                    }
                }
                else
                {
                    LingerOption lingerOpt = new LingerOption(true, 0);
                    linger = lingerOpt;
                }
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, linger);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Shuts down receiving first, waits for a send on another thread, then shuts down sending
        /// and closes. Each failure goes to RecordCloseError rather than being thrown. The read
        /// indices and connectState are reset even when there is no socket.
        /// </summary>
        protected override void DisconnectSocket()
        {
            readyToReceive = biv = false;
            if (socket != null)
            {
                // Skips both Shutdown calls for a socket whose connect is still pending and that
                // is not yet connected; it is only closed.
                if (!connectPending || socket.Connected)
                {
                    try
                    {
                        socket.Shutdown(SocketShutdown.Receive);
                    }
                    catch (Exception e)
                    {
                        RecordCloseError(new ErrorCodeException(e));
                    }
                    // Waits only while a send is in flight on a different thread (sendingThread holds the
                    // sending thread's id from DictionaryUtil.CurrentThread()), so a send on the calling
                    // thread cannot deadlock the shutdown; the loop also stops once connectState leaves the
                    // 1 state set in OnConnected.
                    while ((sendingThread != DictionaryUtil.CurrentThread()) && sending && connectState != 0 && connectState != 2)
                    {
                        Owner.DoEvents();
                    }
                    try
                    {
                        socket.Shutdown(SocketShutdown.Send);
                    }
                    catch (Exception e)
                    {
                        RecordCloseError(new ErrorCodeException(e));
                    }
                }
                try
                {
                    socket.Close();
                }
                catch (Exception e)
                {
                    RecordCloseError(new ErrorCodeException(e));
                }
                // Nulling socket lets the host and port setters work again, and makes callbacks
                // holding the old socket, in OnReceive, ConnectWorker and PollWritable, see a
                // mismatch and return.
                socket = null;
            }
            readStart = scanFrom = readEnd = 0;
            connectState = 0;
        }

        /// <summary>
        /// Takes the first resolved address of the family chosen by isIPv6, else the first address.
        /// For example, with the list [IPv6 a, IPv4 b] and isIPv6 false it picks b. An empty list
        /// throws on index 0, and that is stored in LookupError.
        /// </summary>
        private void ResolveLocalHost(object state)
        {
            lock (SyncRoot)
            {
                if (state != localResolveToken)
                    return;
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry(localHostName);
                    localAddress = entry.AddressList[0];
                    for (int i = 0; i < entry.AddressList.Length; i++)
                    {
                        if ((int)entry.AddressList[i].AddressFamily == ((isIPv6) ? (int)AddressFamily.InterNetworkV6 : (int)AddressFamily.InterNetwork))
                        {
                            localAddress = entry.AddressList[i];
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    ((ConnectionBase)Owner).LookupError = new ErrorCodeException(e);
                }
                localResolveToken = null;
                // Pulses waiters on SyncRoot so the thread pumping in SetLocalHost sees the result.
                DictionaryUtil.PulseAll(SyncRoot);
            }
        }

        /// <summary>
        /// Picks the address the same way as ResolveLocalHost, then applies the version 2 family
        /// rule that SetRemoteHost uses for literals. The token is cleared by SetRemoteHost's
        /// finally block, not here.
        /// </summary>
        private void ResolveRemoteHost(object state)
        {
            lock (SyncRoot)
            {
                if (state != remoteResolveToken)
                    return;
                try
                {
                    IPHostEntry entry = Dns.GetHostEntry(remoteHostName);
                    remoteAddress = entry.AddressList[0];
                    for (int i = 0; i < entry.AddressList.Length; i++)
                    {
                        if ((int)entry.AddressList[i].AddressFamily == ((isIPv6) ? (int)AddressFamily.InterNetworkV6 : (int)AddressFamily.InterNetwork))
                        {
                            remoteAddress = entry.AddressList[i];
                            break;
                        }
                    }
                    if (ipVersion == 2)
                    {
                        isIPv6 = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6;
                        if (localAddress != null && localAddress.AddressFamily != remoteAddress.AddressFamily)
                        {
                            localAddress = null;
                        }
                    }
                }
                catch (Exception e)
                {
                    ((ConnectionBase)Owner).LookupError = new ErrorCodeException(e);
                }
                DictionaryUtil.PulseAll(SyncRoot);
            }
        }

        /// <summary>
        /// Completion callback for BeginReceive. It copies the owner's culture settings onto this
        /// pool thread, ignores completions from a replaced socket, and passes the byte count to
        /// OnReceiveCompleted. Failures that are not ignored arrive as pendingError with a count of
        /// 0.
        /// </summary>
        private void OnReceive(IAsyncResult state)
        {
            lock (SyncRoot)
            {
                try
                {
                    // Culture setup failures, such as an unknown culture name, are swallowed so
                    // receive handling goes on.
                    if (!PacketUtil.HasNoText(((ServerContext)Owner).GetUICultureName()))
                        Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(((ServerContext)Owner).GetUICultureName());
                    if (!PacketUtil.HasNoText(Owner.GetCultureName()))
                        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(Owner.GetCultureName());
                }
                catch { }
                if (state.AsyncState != socket)
                    return; 
                int bytes = 0;
                try
                {
                    bytes = socket.EndReceive(state);
                }
                catch (Exception ex)
                {
                    // Abort and reset errors are dropped when GetIgnoreResetErrors() holds and no send is in
                    // progress, so a peer close is treated as a normal end; OnReceiveCompleted then gets 0 bytes.
                    if (GetIgnoreResetErrors() && ex is SocketException)
                    {
                        switch (ErrorCodeException.GetSocketErrorCode(ex))
                        {
                            case 995: // WSAEOPERATIONABORTED
                            case 10052: // WSAENETRESET
                            case 10053: // WSAECONNABORTED
                            case 10054: // WSAECONNRESET
                                if (!sending)
                                    ex = null;
                                break;
                        }
                    }
                    if (ex != null)
                    {
                        pendingError = new ErrorCodeException(ex);
                    }
                }
                
                OnReceiveCompleted(bytes);
            }
        }

        /// <summary>
        /// Runs on a pool thread queued by SendData after a would-block. It loops until writable is
        /// set, and returns early if the socket it was queued for is no longer current.
        /// </summary>
        private void PollWritable(object state)
        {
            lock (SyncRoot)
            {
                ConnectionWaitState waitState = (ConnectionWaitState)state;
                Object connection = waitState.Socket;
                while (!writable)
                {
                    if (socket == null || connection != socket)
                    {
                        return;
                    }
                    try
                    {
                        // Each pass polls for up to 1000 microseconds and then waits on SyncRoot for 10
                        // ms, so the thread in SendData can run between polls.
                        writable = socket.Poll(1000, SelectMode.SelectWrite);
                        DictionaryUtil.Wait(SyncRoot, 10);
                        if (!waitState.pollable)
                        {
                            // Once the sender has stopped waiting, each pass also waits
                            // Owner.WaitForTimeout(1) on top of the 10 ms wait.
                            Owner.WaitForTimeout(1);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // The socket may have been replaced during the wait, so writable is not set for a
                // socket that is gone.
                if (connection != socket)
                {
                    return;
                }
                writable = true;
                // When the sender is no longer waiting, OnWritable() raises the writable notice here.
                if (!waitState.pollable)
                {
                    OnWritable();
                }
                // Wakes any thread waiting on SyncRoot after writable changes.
                DictionaryUtil.PulseAll(SyncRoot);
            }
        }

        /// <summary>
        /// Ends every connect attempt, whether from ConnectWorker or directly from ConnectSocket.
        /// On success it applies the options, sets connectState to 1, marks the socket writable and
        /// readable, and starts processing. On failure it closes and reports pendingError.
        /// </summary>
        private void OnConnected(object state)
        {
            try
            {
                lock (SyncRoot)
                {
                    connectPending = false;
                    if (socket != null && socket.Connected)
                    {
                        // Options are applied before OnSocketConnected() so its handlers already
                        // see the configured blocking mode, buffers and keep-alive.
                        ApplySocketOptions();
                        connectState = 1;
                        writable = readyToReceive = true;
                        try
                        {
                            OnSocketConnected();
                        }
                        catch (ErrorCodeException e)
                        {
                            // Error 303 is turned into a quiet close plus ReportConnectFailure
                            // only when ServerContext's connect file path is set and that file
                            // does not exist. Any other error is rethrown and then swallowed by
                            // the outer catch.
                            if (e.GetErrorCode() == 303 && ((ServerContext)Owner).GetConnectFilePath().Length > 0 && !File.Exists(((ServerContext)Owner).GetConnectFilePath()))
                            {
                                try
                                {
                                    CloseQuietly();
                                }
                                catch { }
                                ReportConnectFailure(e);
                                return;
                            }
                            throw e;
                        }
                        // If the socket changed during OnSocketConnected(), the callback belongs to an old
                        // connection and must not start reading.
                        if (state != socket)
                        {
                            return;
                        }
                        ProcessReceived();
                    }
                    else
                    {
                        CloseQuietly();
                        // pendingError is cleared after reporting, so the next attempt starts
                        // without it; ConnectWorker kept its own copy beforehand.
                        ReportConnectFailure(pendingError);
                        pendingError = null;
                    }
                    DictionaryUtil.PulseAll(SyncRoot);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the callback delegates that BeginReceive, the host setters, SendData and
        /// ConnectSocket queue later.
        /// </summary>
        internal TcpConnection(ProxiedSocket owner, Socket socket, Object state)
            : base(owner, socket, state)
        {
            receiveCallback = new AsyncCallback(OnReceive);
            resolveLocalCallback = new WaitCallback(ResolveLocalHost);
            resolveRemoteCallback = new WaitCallback(ResolveRemoteHost);
            pollWriteCallback = new WaitCallback(PollWritable);
            connectCallback = new WaitCallback(ConnectWorker);
        }

        /// <summary>
        /// Work-item state for PollWritable. Socket identifies the connection the poll belongs to,
        /// and pollable starts as the sender's blocking flag and is cleared when a blocking sender
        /// gives up waiting.
        /// </summary>
        private sealed class ConnectionWaitState
        {
            public Object Socket = null;
            public bool pollable = false;
            public ConnectionWaitState(Object Connection, bool Blocking)
            {
                Socket = Connection;
                pollable = Blocking;
            }
        }

        /// <summary>
        /// Keeps the outcome of dual-stack connect attempts, keyed by the local and remote host
        /// strings last given to SetHosts. succeeded tells ConnectSocket to skip the IPv6 trial,
        /// and ipv6Connected records the family used.
        /// </summary>
        private sealed class DualStackConnector
        {
            private string requestedLocal = "";
            private string requestedRemote = "";
            private int attemptDelay = 300;
            private bool succeeded = false;
            private bool ipv6Connected = false;
            public System.Net.IPAddress BoundLocalAddress = null;
            public System.Net.IPAddress BoundRemoteAddress = null;
            public DualStackConnector()
            {
            }
            public bool IsSucceeded()
            {
                return this.succeeded;
            }
            public void SetSucceeded(bool value)
            {
                this.succeeded = value;
            }
            public bool IsIPv6Connected()
            {
                return this.ipv6Connected;
            }
            public void SetIPv6Connected(bool value)
            {
                this.ipv6Connected = value;
            }
            public System.Net.IPAddress GetBoundLocalAddress()
            {
                return this.BoundLocalAddress;
            }
            public System.Net.IPAddress GetBoundRemoteAddress()
            {
                return this.BoundRemoteAddress;
            }
            /// <summary>
            /// Re-evaluates only when either string differs from the last call. Then the bound
            /// addresses are cleared, and succeeded is set at once when any given host is a literal
            /// address; for example, local "" with remote "::1" gives succeeded true and
            /// ipv6Connected true.
            /// </summary>
            public void SetHosts(string localAddress, string remoteAddress)
            {
                if (!this.requestedLocal.Equals(localAddress) || !this.requestedRemote.Equals(remoteAddress))
                {
                    this.requestedLocal = localAddress;
                    this.requestedRemote = remoteAddress;
                    this.BoundLocalAddress = null;
                    this.BoundRemoteAddress = null;

                    bool anyLocal = (localAddress.Length == 0);
                    bool localIsV6 = IsV6(localAddress);
                    bool localIsV4 = IsV4(localAddress);
                    bool remoteIsV6 = IsV6(remoteAddress);
                    bool remoteIsV4 = IsV4(remoteAddress);

                    if (anyLocal && (remoteIsV6 || remoteIsV4))
                    {
                        this.succeeded = true;
                        this.ipv6Connected = remoteIsV6;
                        return;
                    }

                    if (!anyLocal && (localIsV6 || localIsV4 || remoteIsV6 || remoteIsV4))
                    {
                        this.succeeded = true;
                        this.ipv6Connected = remoteIsV6;
                        return;
                    }

                    // Reached when neither host is a literal: succeeded false sends ConnectSocket
                    // to TryConnect.
                    this.succeeded = false;
                    this.ipv6Connected = true;
                }
            }
            /// <summary>
            /// Clearing the stored host strings forces the next SetHosts to evaluate again even for
            /// identical hosts; the bound addresses stay until that evaluation clears them.
            /// </summary>
            public void Reset()
            {
                this.succeeded = false;
                this.ipv6Connected = false;
                this.requestedLocal = "";
                this.requestedRemote = "";
            }
            /// <summary>
            /// Binds and connects one socket synchronously on the calling thread. On success it
            /// records the bound addresses and marks succeeded and ipv6Connected. On any failure it
            /// clears ipv6Connected, leaves succeeded as it was and returns null.
            /// </summary>
            public System.Net.Sockets.Socket TryConnect(int localPort, int remotePort, bool reuseAddress)
            {
                // The trial binds to the IPv6 wildcard unless a local host is given; the true flag
                // passed to DictionaryUtil.ResolveAddress asks for IPv6 resolution.
                IPAddress localAddress = System.Net.IPAddress.IPv6Any;
                IPAddress remoteAddress = null;
                Socket connection = null;
                try
                {
                    if (!PacketUtil.HasNoText(this.requestedLocal))
                        localAddress = DictionaryUtil.ResolveAddress(this.requestedLocal, true);
                    remoteAddress = DictionaryUtil.ResolveAddress(this.requestedRemote, true);
                    connection = new Socket(remoteAddress.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    if (reuseAddress)
                    {
                        connection.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, 1);
                    }
                    connection.Bind(new IPEndPoint(localAddress, localPort));
                    connection.Connect(new IPEndPoint(remoteAddress, remotePort));
                    this.ipv6Connected = true;
                    this.succeeded = true;
                    this.BoundLocalAddress = localAddress;
                    this.BoundRemoteAddress = remoteAddress;
                    return connection;
                }
                catch (Exception)
                {
                    this.ipv6Connected = false;
                }
                return null;
            }
            /// <summary>
            /// Returns true only for a non-empty string that parses as a literal IPv6 address; host
            /// names and "" give false, and IsV4 does the same for IPv4.
            /// </summary>
            private bool IsV6(string address)
            {
                if (address.Length == 0)
                {
                    return false;
                }
                IPAddress parsed = null;
                if (!System.Net.IPAddress.TryParse(address, out parsed))
                {
                    return false;
                }
                return (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
            }
            private bool IsV4(string address)
            {
                if (address.Length == 0)
                {
                    return false;
                }
                IPAddress parsed = null;
                if (!System.Net.IPAddress.TryParse(address, out parsed))
                {
                    return false;
                }
                return (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            }
        }
    }
}
