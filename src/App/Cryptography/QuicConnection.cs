/*
 * Runs one QUIC connection over UDP. The public calls (Connect, OpenStream, SendOnStream,
 * ResetStream and Close) store their arguments in the action fields and go through DoAction, which
 * holds SyncRoot and calls DoEvents until the condition it waits for is met. A background sender
 * thread, RunSender, takes the same lock on each pass. It queues ACK and blocked frames, checks
 * the loss timer and sends at most one packet: from queuedPackets for the Initial and Handshake
 * spaces, or built from pendingFrames and scheduledStreams for the 1-RTT space. Received datagrams
 * go through ReceivePacket, which parses them with the TLS session's keys or parks them until
 * those keys exist. ProcessPacket then hands each frame to streams, flow control, loss recovery or
 * the state field. Loss recovery results come back through ProcessAckedPackets,
 * ProcessLostPackets, RequestProbe and DiscardKeys, and ResetState rebuilds the per-connection
 * objects on construction, reuse and every connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.Cryptography
{
    partial class QuicConnection : BaseConnection
    {
        /// <summary>
        /// Gives every field its starting value, then stores router and calls ResetState, which
        /// replaces several objects created here (connectionIds, rttEstimator and the lists) with
        /// fresh ones. A null router leaves the connection detached: SendPacket then writes through
        /// SendBytes, and ReceivePacket parses incoming datagrams itself. A non-null router
        /// receives every encoded packet through SendPacketTo.
        /// </summary>
        public QuicConnection(object owner, object context, InitialPacketRouter router)
                : base(owner, context)
        {
            packetRouter = null;
            version = 1;
            atu = false;
            tls = null;
            localParameters = new TransportParameters();
            peerParameters = null;
            connectionIds = new QuicConnectionIds();
            streamManager = null;
            lossRecovery = null;
            ackTracker = null;
            rttEstimator = new RttEstimator();
            congestionWindow = null;
            flowControl = null;
            X = false;
            state = 0;
            senderThread = null;
            probeRequest = 0;
            socketWritable = true;
            handshakeFinished = false;
            handshakeAckReceived = false;
            // scheduledStreamIds and scheduledStreams work as a pair: the table records which
            // stream ids are already in the list, so that ScheduleStream never adds the same
            // stream twice.
            scheduledStreamIds = new System.Collections.Hashtable();
            scheduledStreams = new ObjectList();
            // pendingFrames holds loose frames waiting for the next 1-RTT packet from
            // CollectAppPacket. In this code, queuedPackets only receives complete Initial and
            // Handshake packets waiting for SendHandshakeSpace.
            pendingFrames = new ObjectList();
            queuedPackets = new ObjectList();
            initialKeysDiscarded = false;
            handshakeKeysDiscarded = false;
            // A value of -1 in idleTimeoutMs, lastReceiveTime and idleStart means "not set yet".
            // The idle checks in WaitForTimeout, ProcessPacket, SendPacket and RunSender all need
            // values above 0 before they do anything.
            idleTimeoutMs = -1;
            lastReceiveTime = -1;
            idleStart = -1;
            retryToken = ConnectionBase.EmptyBytes;
            // The connection window starts at 524288 bytes and the per-stream window below also
            // starts at 524288. Their ceilings are 15728640 and 6291456 bytes.
            initialConnectionWindow = 512 * 1024;
            maxConnectionWindow = 15 * 1024 * 1024;
            // Nothing here builds a stream with initialStreamWindow or maxStreamWindow directly.
            // They are read only through GetInitialStreamWindow and GetMaxStreamWindow.
            initialStreamWindow = 512 * 1024;
            maxStreamWindow = 6 * 1024 * 1024;
            keepAlive = false;
            logCongestionControl = true;
            logFlowControl = true;
            logRtt = true;
            logLossDetection = true;
            logReceivedPackets = true;
            useBidirectionalStream = true;
            connectionTimeout = 0;
            // maxCloseDelay is MaxCloseDelay in seconds. It caps the wait after a local CONNECTION_CLOSE.
            maxCloseDelay = 3;
            // sendBuffer is created once here. ResetState does not replace it, so it outlives
            // reconnects.
            sendBuffer = new PacketBuffer(new byte[1500]);
            // initialCrypto and handshakeCrypto reassemble CRYPTO frame bytes per space. They are
            // created once and only emptied, by ResetState and MarkHandshakeFinished.
            initialCrypto = new CryptoStreamBuffer();
            handshakeCrypto = new CryptoStreamBuffer();
            // These lists hold copies of datagrams that arrived before the key for their header
            // type existed. OnKeyAvailable replays them later.
            pendingHandshakeDatagrams = new ObjectList();
            pendingAppDatagrams = new ObjectList();
            // The action fields and resetErrorCode carry the arguments of QueueStreamData and
            // ResetStream into DoAction cases 2 and 4. They are written just before DoAction is
            // called.
            actionStreamId = 0;
            actionData = null;
            actionOffset = 0;
            actionLength = 0;
            actionFin = false;
            writeDirect = false;
            resetErrorCode = 0;
            packetRouter = router;
            // ResetState must come last, because it calls Reset or Clear on initialCrypto,
            // handshakeCrypto and both pending datagram lists, which are only created above.
            ResetState();
        }

        public ObjectList GetOpenStreams()
        {
            return streamManager.GetAll();
        }

        public bool IsConnected()
        {
            // In this code state becomes 4 only when a detached connection processes a
            // HANDSHAKE_DONE frame. Every other value reads as not connected: 1 to 3 during the
            // handshake, 5 and 7 on close, and 0 once the sender is stopped.
            return state == 4;
        }

        public void SetServerName(String name)
        {
            // tls is never null after the constructor, because ResetState either creates it or
            // resets the existing session.
            tls.SetServerName(name);
        }

        public int GetLocalStreamLimit()
        {
            // Returns the local transport parameter InitialMaxStreamData. This is separate from
            // the stream window sizes reported by GetInitialStreamWindow and GetMaxStreamWindow.
            return localParameters.InitialMaxStreamData;
        }

        public long GetInitialStreamWindow()
        {
            return initialStreamWindow;
        }

        public long GetMaxStreamWindow()
        {
            return maxStreamWindow;
        }

        /// <summary>
        /// Restores ConnectionTimeout, UseBidirectionalStream and MaxCloseDelay to their
        /// constructor defaults and rebuilds the protocol state. The logging switches, KeepAlive
        /// and the IdleTimeout stored in localParameters keep their current values, because
        /// ResetState does not touch them.
        /// </summary>
        public override void ResetForReuse()
        {
            connectionTimeout = 0;
            useBidirectionalStream = true;
            maxCloseDelay = 3;

            ResetState();
        }

        public void Close()
        {
            // Close on a connection that never reached state 4 returns without sending anything,
            // so it does not interrupt a handshake in progress.
            if (!IsConnected())
            {
                return;
            }

            // Action 1 sends CONNECTION_CLOSE in a 1-RTT packet, waits the close delay and then
            // tears the connection down (see Disconnect).
            DoAction(1);
        }

        public long OpenStream()
        {
            // useBidirectionalStream chooses between a bidirectional and a unidirectional stream. streamManager.OpenStream returns null
            // once the stream limit is reached.
            QuicStream stream = streamManager.OpenStream(useBidirectionalStream, IsDetached());

            if (stream == null)
            {
                throw new ErrorCodeException(202, "The number of streams created exceeded the maximum allowed value");
            }
            else
            {
                // The returned id is the key that streamManager.Get uses. SendOnStream,
                // QueueStreamData and ResetStream all take this id.
                return stream.GetId();
            }
        }

        public long OpenUnidirectionalStream()
        {
            // Always requests a unidirectional stream, whatever UseBidirectionalStream is set to.
            QuicStream stream = streamManager.OpenStream(false, IsDetached());

            if (stream == null)
            {
                throw new ErrorCodeException(202, "The number of streams created exceeded the maximum allowed value");
            }
            else
            {
                return stream.GetId();
            }
        }

        public void SendOnStream(long streamId, byte[] data, int offset, int length)
        {
            // Null or empty data returns at once, without an error and without a FIN. To end a
            // stream, call QueueStreamData with fin set to true.
            if (data == null || data.Length == 0)
            {
                return;
            }

            QueueStreamData(streamId, data, offset, length, false);
        }

        /// <summary>
        /// Runs action 2, which needs state 4 and an existing stream. When GetTimeout() is positive
        /// and writeDirect is false, the call blocks until every byte has been taken by the stream
        /// and none is left unacknowledged. Otherwise the data is handed to the stream once and the
        /// call returns.
        /// </summary>
        public void QueueStreamData(long streamId, byte[] data, int offset, int length, bool fin)
        {
            actionStreamId = streamId;
            actionData = data;
            actionOffset = offset;
            actionLength = length;
            actionFin = fin;

            DoAction(2);
        }

        public void SendStreamDataInternal(long streamId, byte[] data, int offset, int length, bool fin)
        {
            // writeDirect makes DoAction choose WriteStreamDirect. The finally block clears it even if the
            // write throws.
            writeDirect = true;

            try
            {
                QueueStreamData(streamId, data, offset, length, fin);
            }
            finally
            {
                writeDirect = false;
            }
        }

        /// <summary>
        /// Action 4 does not check the connection state. An unknown id raises 202. Otherwise the
        /// stream is reset when CanReset() allows it, and it is removed from streamManager in both
        /// cases.
        /// </summary>
        public void ResetStream(long streamId, long errorCode)
        {
            actionStreamId = streamId;
            resetErrorCode = errorCode;

            DoAction(4);
        }

        /// <summary>
        /// Host and port are stored before DoAction(0). That action blocks until state 4 or the
        /// deadline, and throws 201 if the deadline passes first.
        /// </summary>
        public void Connect(String host, int port)
        {
            if (IsConnected())
            {
                return;
            }

            SetRemoteHost(host);
            SetRemotePort(port);

            DoAction(0);
        }

        internal override void WaitForTimeout(int milliseconds)
        {
            base.WaitForTimeout(milliseconds);

            // The check only runs after the peer parameters set idleTimeoutMs above 0 and a packet has
            // stamped idleStart. Both start at -1.
            if (idleTimeoutMs > 0 && idleStart > 0)
            {
                // Example: with idleTimeoutMs 10000 and idleStart 1000000, the exception is raised
                // once the clock passes 1010000 ms.
                if (idleTimeoutMs + idleStart < SystemClock.CurrentTimeMillis())
                {
                    // Clearing idleStart before throwing makes later calls skip this check. Otherwise
                    // every call would raise the same timeout again.
                    idleStart = 0;

                    throw new ErrorCodeException(1005, "Idle timeout");
                }
            }
        }

        /// <summary>
        /// Handles one named option. A get request returns the current value as text. A set request
        /// parses and stores the value, then falls through to the empty-string return at the end.
        /// The SSL names are read-only here: a set request for one of them, like any name not
        /// listed, goes to the base class.
        /// </summary>
        protected internal override String ApplyOption(ConfigRequest request)
        {
            if (request.NameEquals("ConnectionTimeout"))
            {
                if (request.IsGetRequest())
                {
                    return "" + connectionTimeout;
                }

                connectionTimeout = request.ParseInt();
            }
            else if (request.NameEquals("IdleTimeout"))
            {
                if (request.IsGetRequest())
                {
                    // IdleTimeout lives in localParameters, which tls.BuildClientHello receives.
                    // Changing it does not alter idleTimeoutMs until ApplyPeerTransportParams runs
                    // in a later handshake.
                    return "" + this.localParameters.MaxIdleTimeout;
                }

                this.localParameters.MaxIdleTimeout = request.ParseInt();
            }
            else if (request.NameEquals("KeepAlive"))
            {
                if (request.IsGetRequest())
                {
                    return keepAlive ? "True" : "False";
                }

                // KeepAlive only has an effect in RunSender, and only after a positive idle
                // timeout is negotiated and a packet has set idleStart.
                keepAlive = request.ParseBool();
            }
            else if (request.NameEquals("LogCongestionControl"))
            {
                if (request.IsGetRequest())
                {
                    return logCongestionControl ? "True" : "False";
                }

                logCongestionControl = request.ParseBool();
            }
            else if (request.NameEquals("LogFlowControl"))
            {
                if (request.IsGetRequest())
                {
                    return logFlowControl ? "True" : "False";
                }

                logFlowControl = request.ParseBool();
            }
            else if (request.NameEquals("LogRTT"))
            {
                if (request.IsGetRequest())
                {
                    return logRtt ? "True" : "False";
                }

                logRtt = request.ParseBool();
            }
            else if (request.NameEquals("LogLossDetection"))
            {
                if (request.IsGetRequest())
                {
                    return logLossDetection ? "True" : "False";
                }

                logLossDetection = request.ParseBool();
            }
            else if (request.NameEquals("LogReceivedPackets"))
            {
                if (request.IsGetRequest())
                {
                    return logReceivedPackets ? "True" : "False";
                }

                logReceivedPackets = request.ParseBool();
            }
            else if (request.NameEquals("UseBidirectionalStream"))
            {
                if (request.IsGetRequest())
                {
                    return useBidirectionalStream ? "True" : "False";
                }

                // OpenStream reads this value when a stream is created, so a change only affects
                // streams opened afterwards.
                useBidirectionalStream = request.ParseBool();
            }
            else if (request.NameEquals("MaxCloseDelay"))
            {
                if (request.IsGetRequest())
                {
                    return "" + maxCloseDelay;
                }

                maxCloseDelay = request.ParseInt();
            }
            else if (request.IsGetRequest() && (request.NameEquals("SSLNegotiatedVersion") || request.NameEquals("SSLNegotiatedCipher") ||
                                 request.NameEquals("SSLNegotiatedCipherEncAlg") || request.NameEquals("SSLNegotiatedCipherSuite") ||
                                 request.NameEquals("SSLNegotiatedKeySize") ||
                                 request.NameEquals("SSLNegotiatedKeyExchange") || request.NameEquals("SSLNegotiatedKeyExchangeSize")))
            {
                // sslInfo stays null when tls is null or GetNegotiatedInfo returns null. Every SSL
                // option then reads as an empty string.
                System.Collections.Hashtable sslInfo = null;

                if (tls != null)
                {
                    sslInfo = tls.GetNegotiatedInfo();
                }

                if (sslInfo == null)
                {
                    return "";
                }

                // SSLNegotiatedCipherEncAlg is answered with the SSLNegotiatedCipher entry when
                // that entry exists. Only otherwise is it looked up under its own name.
                if (request.NameEquals("SSLNegotiatedCipherEncAlg") && sslInfo.ContainsKey("SSLNegotiatedCipher"))
                {
                    return (String) DictionaryUtil.GetEntry(sslInfo, "SSLNegotiatedCipher");
                }

                if (!sslInfo.ContainsKey(request.GetName()))
                {
                    return "";
                }

                return (String) DictionaryUtil.GetEntry(sslInfo, request.GetName());
            }
            else
            {
                return base.ApplyOption(request);
            }

            // This is reached only after one of the set branches above has stored its value.
            return "";
        }

        protected internal bool IsDetached()
        {
            // A connection without an InitialPacketRouter is detached. Only a detached connection
            // parses datagrams in ReceivePacket, acts on HANDSHAKE_DONE, and is limited by
            // CanSendData before the handshake ends.
            return packetRouter == null;
        }

        /// <summary>
        /// Every datagram updates the stored remote host and port, even when none of it is
        /// processed. Exceptions from parsing setup or ProcessPacket are caught by the outer block
        /// and passed to ReportException.
        /// </summary>
        public override void ReceivePacket(byte[] data, String host, int port)
        {
            try
            {
                PacketBuffer buffer = new PacketBuffer(data);
                SetRemoteHost(host);
                SetRemotePort(port);

                if (IsDetached())
                {
                    // Datagram should be one or more quic packets
                    while (buffer.Remaining() > 0)
                    {
                        // Queue packets whose decryption key is not available yet
                        if (!handshakeFinished)
                        {
                            int headType = QuicPacket.PeekHeaderType(buffer);
                            // Parking stores a copy of the whole datagram, not just the packets
                            // still left in the buffer, and stops the loop. OnKeyAvailable later
                            // feeds that copy back through ReceivePacket from the start.
                            if (headType == 0xE0 && !tls.HasHandshakeKeys())
                            {
                                pendingHandshakeDatagrams.Add(PacketUtil.CopyBytes(data));
                                LogDebug("Queueing handshake packet (" + data.Length + "bytes) for later decryption");

                                break;
                            }
                            else if (headType == 0x40 && !tls.HasOneRttKeys())
                            {
                                pendingAppDatagrams.Add(PacketUtil.CopyBytes(data));
                                LogDebug("Queueing app packet (" + data.Length + "bytes) for later decryption");

                                break;
                            }
                        }

                        QuicPacket packet = null;
                        try
                        {
                            // The while loop ends only when the buffer has nothing remaining, so
                            // it depends on Parse consuming the packet's bytes. A parse failure
                            // goes to HandleError and drops the rest of the datagram.
                            packet = QuicPacket.Parse(buffer, tls);
                        }
                        catch (Exception ex)
                        {
                            HandleError(ErrorCodeException.GetSocketErrorCode(ex), "Failed to parse the received packet: " + ErrorCodeException.MessageOf(ex));

                            break;
                        }

                        // ProcessPacket can throw, for example on Version Negotiation. The outer
                        // catch turns that into ReportException, and the rest of the datagram is
                        // skipped.
                        ProcessPacket(packet);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportException(ex);
            }
        }

        /// <summary>
        /// Runs one public action while holding SyncRoot, the same lock RunSender takes for each
        /// pass. Case 0 connects, 1 closes, 2 writes stream data from the action fields and 4
        /// resets a stream. Each wait inside loops on DoEvents until its condition changes or a
        /// deadline passes.
        /// </summary>
        void DoAction(int action)
        {
            lock (((ConnectionBase) this).SyncRoot)
            {
                StartTimeout();

                switch (action)
                {
                    case 0:
                    {
                        // Checked again under the lock, because the check in Connect ran before
                        // the lock was taken.
                        if (IsConnected())
                        {
                            return;
                        }

                        LogInfo("Start to connect to the remote server");

                        // A new connect rebuilds every protocol object, so streams, loss state and
                        // any retry token from an earlier connection are dropped.
                        ResetState();

                        // The connect deadline defaults to 60000 ms. ConnectionTimeout (connectionTimeout, in
                        // seconds) takes precedence, then GetTimeout(). For example, connectionTimeout = 5 gives
                        // 5000 ms.
                        var deadline = SystemClock.CurrentTimeMillis() + 60000;

                        if (connectionTimeout > 0)
                        {
                            deadline = SystemClock.CurrentTimeMillis() + connectionTimeout * 1000;
                        }
                        else if (GetTimeout() > 0)
                        {
                            deadline = SystemClock.CurrentTimeMillis() + GetTimeout() * 1000;
                        }

                        // State 1 must be set before SendCryptoData, which builds the first
                        // Initial based on state.
                        state = 1;
                        // The socket is activated and a sender thread started only when the socket
                        // is inactive, for example on the first connect or after Disconnect called
                        // SetActive(false). This keeps a second sender thread from starting.
                        if (!((UdpSocketComponent) this).IsActive())
                        {
                            SetActive(true);

                            StartSenderThread();
                        }

                        // In state 1, SendCryptoData only places the padded Initial in
                        // queuedPackets. The sender thread sends it on a later pass through
                        // SendHandshakeSpace.
                        SendCryptoData(null);

                        // The loop ends when HANDSHAKE_DONE sets state 4 or the deadline passes.
                        // With neither timeout option set, the deadline is 60 s away.
                        while (!IsConnected() && SystemClock.CurrentTimeMillis() < deadline)
                        {
                            DoEvents();
                        }

                        if (!IsConnected())
                        {
                            throw new ErrorCodeException(201, "Connection timeout");
                        }

                        LogInfo("Connected to the remote server successfully");

                        break;
                    }
                    case 2:
                    {
                        // Writes made before state 4 fail with 1006. They are not buffered until
                        // the handshake completes.
                        if (!IsConnected())
                        {
                            throw new ErrorCodeException(1006, "Action impossible while not connected.");
                        }

                        // An id whose stream has already been removed, for example after it
                        // closed, returns null here and raises 202.
                        var stream = streamManager.Get(actionStreamId);

                        if (stream == null)
                        {
                            throw new ErrorCodeException(202, "invalid stream id");
                        }

                        // The looping WriteStream is used unless the call came from
                        // SendStreamDataInternal or GetTimeout() is not positive. The other path
                        // writes once through WriteStreamDirect.
                        if (!writeDirect && GetTimeout() > 0)
                        {
                            WriteStream(stream, actionData, actionOffset, actionLength, actionFin);
                        }
                        else
                        {
                            WriteStreamDirect(stream, actionData, actionOffset, actionLength, actionFin);
                        }
                    }
                        break;
                    case 4:
                    {
                        LogInfo("Close stream: " + actionStreamId + ", Error: " + resetErrorCode);

                        var stream = streamManager.Get(actionStreamId);

                        if (stream == null)
                        {
                            throw new ErrorCodeException(202, "invalid stream id");
                        }

                        // When CanReset() is false, nothing is sent and the stream is simply
                        // dropped from streamManager below.
                        if (stream.CanReset())
                        {
                            // A stream for which CanReset() is true is reset with the code, and the
                            // method waits until the stream leaves streamManager.
                            stream.Reset(resetErrorCode);

                            // Scheduling puts the stream in front of CollectAppPacket, which adds
                            // the closing frames of an ending stream and removes it. The loop
                            // below lasts until some path has removed it.
                            ScheduleStream(stream);
                            while (streamManager.Get(stream.GetId()) != null)
                            {
                                DoEvents();
                            }
                        }

                        // This line runs for both branches, so the stream is no longer in
                        // streamManager when the action returns.
                        streamManager.Remove(stream.GetId());
                    }
                        break;
                    case 1:
                    {
                        LogInfo("Start to disconnect from the remote server");

                        // Disconnect sends this frame. In its finally block it passes the frame's
                        // ErrorCode and Reason to OnDisconnected.
                        var closeInfo = new ConnectionCloseFrame(29, 0, "", 0);
                        Disconnect(true, closeInfo);

                        LogInfo("Disconnect from the remote server successfully");
                    }
                        break;
                }
            }
        }

        /// <summary>
        /// Blocks in two phases. First it feeds the remaining bytes to the stream until all are
        /// taken or IsEnding() is true. Then it waits until HasUnackedData() is false. Each attempt
        /// schedules the stream again so the sender thread packs its data. Example: for length
        /// 10000 with the stream taking 4000 per attempt, sentLen goes 4000, 8000, 10000, and then
        /// the loop switches to waiting for acknowledgements.
        /// </summary>
        void WriteStream(QuicStream stream, byte[] data, int offset, int length, bool fin)
        {
            int sentLen = 0;

            while (true)
            {
                if (sentLen < length && !stream.IsEnding())
                {
                    try
                    {
                        ScheduleStream(stream);

                        stream.Write(data, offset + sentLen, length - sentLen, fin);
                    }
                    catch (ErrorCodeException ex)
                    {
                        // Code 135 means the stream cannot take more data yet. The loop repeats
                        // DoEvents() until stream.CanAcceptData() is true, then counts what GetBytesTaken() reports.
                        if (ex.GetErrorCode() != 135)
                        {
                            // Any error other than 135 leaves the loop and propagates out of
                            // DoAction to the caller.
                            throw ex;
                        }

                        while (!stream.CanAcceptData())
                        {
                            DoEvents();
                        }
                    }

                    // sentLen grows by stream.GetBytesTaken() after each attempt. The outer loop ends once
                    // everything is written, or IsEnding() is true, and HasUnackedData() is false.
                    sentLen += stream.GetBytesTaken();
                }
                else if (stream.HasUnackedData())
                {
                    DoEvents();
                }
                else
                {
                    break;
                }
            }
        }

        void WriteStreamDirect(QuicStream stream, byte[] data, int offset, int length, bool fin)
        {
            // This path does not wait for acknowledgement and does not retry when the stream
            // cannot take more data, so an ErrorCodeException from Write reaches the caller.
            ScheduleStream(stream);
            stream.Write(data, offset, length, fin);
        }

        void Trace(String message)
        {
        }

        /// <summary>
        /// Stops the sender thread first, so that no sender pass runs while the connection is
        /// closing. A local close sends CONNECTION_CLOSE and waits the close delay. The other
        /// branches can leave early. In every case the finally block clears the streams,
        /// deactivates the socket, sets state 7 and calls OnDisconnected with the frame's code and
        /// reason.
        /// </summary>
        void Disconnect(bool localClose, ConnectionCloseFrame closeInfo)
        {
            try
            {
                StopSenderThread();

                if (localClose)
                {
                    // The sender thread has already exited, so this packet is built and sent on
                    // the calling thread. State 5 is set only after the send.
                    SendPacket(BuildOneRttPacket(closeInfo));

                    state = 5;
                }
                else if (IsConnected())
                {
                    throw new ErrorCodeException((int) closeInfo.ErrorCode, closeInfo.GetPeerCloseMessage());
                }
                else
                {
                    return;
                }

                // The wait after sending CONNECTION_CLOSE is three times the value rttEstimator.GetProbeTimeout returns
                // for the peer parameter MaxAckDelay. It is passed 0 before the peer's transport parameters
                // arrive.
                long delay = 3L * rttEstimator.GetProbeTimeout(GetPeerTransportParams() == null ? 0 : GetPeerTransportParams().MaxAckDelay); // At least 3 times of pto

                // maxCloseDelay is in seconds and caps the wait. The default is 3, so any longer delay
                // becomes 3000 ms. A negative maxCloseDelay removes the cap.
                if (maxCloseDelay >= 0 && delay > maxCloseDelay * 1000)
                {
                    delay = maxCloseDelay * 1000;
                }

                // Example: a probe timeout of 400 ms gives a delay of 1200 ms, which is under the
                // default 3000 ms cap. DoEvents then runs until 1200 ms from now.
                var deadline = delay + SystemClock.CurrentTimeMillis();

                while (SystemClock.CurrentTimeMillis() < deadline)
                {
                    DoEvents();
                }
            }
            finally
            {
                // Each cleanup step has its own empty catch, so a failure while removing streams
                // or deactivating the socket does not block the state change and the
                // OnDisconnected call.
                try
                {
                    streamManager.RemoveAll();
                }
                catch (Exception)
                {
                }

                try
                {
                    SetActive(false);
                }
                catch (Exception)
                {
                }

                state = 7;

                OnDisconnected((int) closeInfo.ErrorCode, PacketUtil.Utf8String(closeInfo.Reason));
            }
        }

        /// <summary>
        /// Applies one parsed packet in three steps: checks on the packet type, each frame in
        /// order, and then acknowledgement tracking and the idle clock. Packets that are dropped,
        /// and a RETRY, return early, so ackTracker never records them.
        /// </summary>
        void ProcessPacket(QuicPacket packet)
        {
            if (GetLogLevel() >= 2)
            {
                LogVerbose("<==" + packet);
            }

            if (packet is InitialPacket initialPacket)
            {
                // An Initial with no frames is dropped before the destination id is updated from
                // it.
                if (packet.GetFrameCount() == 0)
                {
                    LogVerbose("Receive Initial packet without any frames, drop it");
                    return;
                }

                // After DiscardKeys(0) sets initialKeysDiscarded, Initial packets are dropped before their frames
                // are read.
                if (initialKeysDiscarded)
                {
                    LogVerbose("Receive Initial packet after the InitialKey has been discarded, drop it");
                    return;
                }

                // Each accepted Initial sets the destination id to the peer's source id, so
                // packets built afterwards carry that id.
                connectionIds.SetDestinationId(initialPacket.GetSourceId());
            }
            else if (packet is RetryPacket retryPacket)
            {
                // Only the first RETRY, seen while state is still 1, is acted on.
                if (state != 1)
                {
                    HandleError(1002, "Ignore duplicated RETRY packet.");
                    return;
                }

                // The expected tag is computed over the RETRY without its tag, using the original
                // destination id, and compared byte for byte. On a mismatch the RETRY is ignored
                // and the state stays 1.
                var retryWithoutTag = retryPacket.GetPseudoPacket();
                var integrityTag = retryPacket.GetTag();

                var originalDcid = connectionIds.GetOriginalDestinationId();
                var expectedTag = tls.ComputeRetryTag(originalDcid, retryWithoutTag);

                if (!PacketUtil.BytesEqual(integrityTag, expectedTag))
                {
                    Trace("Failed to verify RETRY INTEGRITY TAG. Abort the connection.");
                    return;
                }

                // Replacing lossRecovery on RETRY also restarts the NextInitialNumber, NextHandshakeNumber and NextAppNumber counters used as packet
                // numbers.
                lossRecovery = new LossRecovery(this);

                connectionIds.SetDestinationId(retryPacket.GetSourceId());

                // retryToken becomes the token written into every later Initial by BuildInitialPacket.
                retryToken = retryPacket.GetToken();

                // State 2 makes SendCryptoData take the same path as state 1. It queues a fresh
                // Initial with a new ClientHello, the new destination id and the token, numbered
                // by the new lossRecovery.
                state = 2;
                SendCryptoData(null);

                return;
            }
            else if (packet is HandshakePacket)
            {
                if (handshakeKeysDiscarded)
                {
                    LogVerbose("Receive Handshake packet after the HandshakeKey has been discarded, drop it");
                    return;
                }

                // A Handshake packet that is not dropped moves the state to 3. A later
                // SendCryptoData call then builds Handshake packets instead of Initials.
                state = 3;
            }
            else if (packet is VersionNegotiationPacket)
            {
                // HandleError reports code 0 first. The 1999 exception thrown next ends processing
                // of the datagram through the catch in ReceivePacket.
                HandleError(0, "Version negotiate is not supported, drop the connect");

                throw new ErrorCodeException(1999, "Unsupported QUIC version");
            }

            foreach (QuicFrame frame in packet.GetFrames())
            {
                int frameType = frame.GetFrameType();

                switch (frameType)
                {
                    case 0: // PADDING
                    case 1: // PING
                        continue;
                    case 2: // ACK
                    {
                        // An ACK in space 1 sets handshakeAckReceived. CanSendData uses handshakeAckReceived to allow sending before
                        // HANDSHAKE_DONE.
                        if (packet.GetSpace() == 1)
                        {
                            handshakeAckReceived = true;
                        }

                        lossRecovery.OnAckReceived(packet.GetSpace(), (AckFrame) frame, SystemClock.CurrentTimeMillis());

                        continue;
                    }
                    case 3: // ACK_ECN
                        // ACK_ECN frames are reported and skipped. What they acknowledge is not
                        // passed to lossRecovery.
                        HandleError(1999, "Receive unsupported frame: ACK_ECN");

                        continue;
                    case 4: // RESET_STREAM
                    {
                        ResetStreamFrame resetFrame = (ResetStreamFrame) frame;
                        QuicStream stream = streamManager.Get(resetFrame.StreamId);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a RESET_STREAM for an unknow stream: " + resetFrame.StreamId);
                        }
                        else
                        {
                            // OnPeerReset handles the stream's reaction. The stream is not removed
                            // from streamManager here.
                            stream.OnPeerReset(resetFrame);
                        }

                        continue;
                    }
                    case 5: // STOP_SENDING
                    {
                        StopSendingFrame stopFrame = (StopSendingFrame) frame;
                        // lossRecovery.TakeStreamPackets returns the sent packets tied to this stream. They are passed to
                        // ProcessAckedPackets as acknowledged, which updates congestionWindow and the stream state
                        // for each one.
                        ObjectList sentPackets = lossRecovery.TakeStreamPackets(stopFrame.StreamId);
                        QuicStream stream = streamManager.Get(stopFrame.StreamId);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a STOP_SENDING for an unknow stream: " + stopFrame.StreamId);

                            continue;
                        }

                        ProcessAckedPackets(sentPackets);

                        stream.OnStopSending(stopFrame);

                        // Unscheduling on STOP_SENDING clears both scheduledStreamIds and scheduledStreams, keeping them in
                        // step.
                        scheduledStreamIds.Remove(stream.GetId());
                        // Only the first matching list entry is removed, which is enough because
                        // ScheduleStream never lets a stream appear twice.
                        for (var i = 0; i < scheduledStreams.Count; i++)
                        {
                            var pending = (QuicStream) scheduledStreams[i];

                            if (pending.GetId() == stream.GetId())
                            {
                                scheduledStreams.RemoveAt(i);

                                break;
                            }
                        }

                        continue;
                    }
                    case 6: // CRYPTO
                    {
                        CryptoFrame cryptoFrame = (CryptoFrame) frame;

                        // CRYPTO data is reassembled only for Initial and Handshake packets, each
                        // space in its own buffer, since crypto offsets count separately per
                        // encryption level.
                        if ((packet is InitialPacket) || (packet is HandshakePacket))
                        {
                            CryptoStreamBuffer cryptoBuffer = packet is InitialPacket ? initialCrypto : handshakeCrypto;
                            // Store returns -1 for bytes already seen and 1 for bytes beyond a
                            // gap. Only another result leads to TakeReady and
                            // tls.ReceiveCryptoData.
                            int result = cryptoBuffer.Store(cryptoFrame.Offset, cryptoFrame.Data);
                            if (result == -1)
                            {
                                LogVerbose("Duplicated Crypto frame: " + cryptoFrame);
                            }
                            else if (result == 1)
                            {
                                LogVerbose("Out of order Crypto frame: " + cryptoFrame);
                            }
                            else
                            {
                                byte[] cryptoData = cryptoBuffer.TakeReady();
                                tls.ReceiveCryptoData(cryptoData);

                                // OnKeyAvailable(1) runs once all Initial crypto bytes have been
                                // read, that is, when initialCrypto.GetDeliveredLength() equals the length just returned.
                                // This replays the queued Handshake datagrams.
                                if (packet is InitialPacket && initialCrypto.GetDeliveredLength() == cryptoData.Length)
                                {
                                    OnKeyAvailable(1);
                                }

                                if (packet is HandshakePacket)
                                {
                                    // Crypto data from a Handshake packet applies the peer
                                    // transport parameters. Those parameters set idleTimeoutMs, the flow
                                    // window and the stream limits.
                                    ApplyPeerTransportParams();
                                }
                            }
                        }

                        if (packet is ZeroRttPacket)
                        {
                            // A CRYPTO frame in a 0-RTT packet is reported and dropped.
                            ReportError(1001, "Ignore CRYPTO frame in the 0RTT packet.");
                        }

                        continue;
                    }
                    case 7: // NEW_TOKEN
                    {
                        // NEW_TOKEN is logged and dropped on a detached connection. Its token is
                        // not kept for later connections.
                        if (IsDetached())
                        {
                            LogVerbose("Receive NEW_TOKEN frame, ignore it");
                        }
                        else
                        {
                            ReportError(1001, "Ignore NEW_TOKEN frame sent by the client.");
                        }

                        continue;
                    }
                    case 8: // STREAM
                    case 9:
                    case 10:
                    case 11:
                    case 12:
                    case 13:
                    case 14:
                    case 15:
                    {
                        StreamFrame streamFrame = (StreamFrame) frame;
                        // An id unknown to streamManager is either a stream that has already
                        // closed, which is ignored, or a new peer stream. AcceptRemoteStream
                        // creates the new stream, or returns null, in which case the frame is
                        // skipped.
                        QuicStream stream = streamManager.Get(streamFrame.StreamId);

                        if (stream == null)
                        {
                            // This stream may be a closed, check the sequence number
                            if (streamManager.IsClosed(streamFrame.StreamId))
                            {
                                LogVerbose("Recv STREAM frame for an old stream: " + streamFrame.StreamId + ", ignore it");

                                continue;
                            }

                            LogVerbose("Open stream: " + streamFrame.StreamId);

                            stream = streamManager.AcceptRemoteStream(streamFrame.StreamId);
                            if (stream == null)
                            {
                                LogVerbose("Cannot create the stream for '" + streamFrame.StreamId + "'");

                                continue;
                            }
                        }

                        // This depends only on the frame's offset, not on whether the stream was
                        // just created, so every frame with no offset or offset 0 raises
                        // OnStreamOpened.
                        if (!(streamFrame.IsOffsetPresent() && streamFrame.Offset != 0))
                        {
                            OnStreamOpened(streamFrame.StreamId);
                        }

                        if (streamFrame.Data.Length > 0)
                        {
                            // Receive may return null when it has nothing to hand on. The stream's
                            // receive window is charged with the frame's full data length either
                            // way.
                            byte[] received = stream.Receive(streamFrame);
                            if (received != null)
                            {
                                OnStreamData(streamFrame.StreamId, received, 0, received.Length);
                            }

                            stream.GetFlowControl().UpdateReceiveWindow(streamFrame.Data.Length);
                        }

                        // The frame with the FIN bit, or the data that fills the last gap before it,
                        // closes and removes the stream when GetState() reports 3.
                        if (streamFrame.IsFin() || streamFrame.Data.Length > 0)
                        {
                            if (stream.GetState() == 3)
                            {
                                OnStreamClosed(streamFrame.StreamId);

                                streamManager.Remove(streamFrame.StreamId);
                            }
                        }

                        continue;
                    }
                    case 16: // MAX_DATA
                    {
                        MaxDataFrame maxDataFrame = (MaxDataFrame) frame;
                        flowControl.UpdateSendLimit(maxDataFrame.Maximum);

                        continue;
                    }
                    case 17: // MAX_STREAM_DATA
                    {
                        MaxStreamDataFrame maxStreamDataFrame = (MaxStreamDataFrame) frame;
                        QuicStream stream = streamManager.Get(maxStreamDataFrame.StreamId);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a MAX_STREAM_DATA for an unknow stream: " + maxStreamDataFrame.StreamId);

                            continue;
                        }

                        stream.GetFlowControl().UpdateSendLimit(maxStreamDataFrame.Maximum);

                        continue;
                    }
                    case 18: // MAX_STREAMS
                    {
                        MaxStreamsFrame maxStreamsFrame = (MaxStreamsFrame) frame;

                        // Type 18 raises the peer's bidirectional stream limit only when the new
                        // maximum is larger. An equal or smaller value is logged and ignored.
                        if (maxStreamsFrame.Maximum > streamManager.GetPeerMaxBidi())
                        {
                            streamManager.SetPeerMaxBidi(maxStreamsFrame.Maximum);
                        }
                        else
                        {
                            LogVerbose("Received a MAX_STREAMS frame that does not increase the stream limit, ignore it");
                        }

                        continue;
                    }
                    case 19: // MAX_STREAMS
                    {
                        MaxStreamsFrame maxStreamsFrame = (MaxStreamsFrame) frame;

                        // Type 19 follows the same rule against streamManager.GetPeerMaxUni() and updates the limit
                        // through streamManager.SetPeerMaxUni.
                        if (maxStreamsFrame.Maximum > streamManager.GetPeerMaxUni())
                        {
                            streamManager.SetPeerMaxUni(maxStreamsFrame.Maximum);
                        }
                        else
                        {
                            LogVerbose("Received a MAX_STREAMS frame that does not increase the stream limit, ignore it");
                        }

                        continue;
                    }
                    case 20: // DATA_BLOCKED
                    {
                        // A MAX_DATA update is queued only when flowControl.IsReceiveUpdateDue() is true.
                        if (flowControl.IsReceiveUpdateDue())
                        {
                            SendFlowControlUpdate(false, -1);
                        }
                        else
                        {
                            LogVerbose("Received a DATA_BLOCKED frame, but the receive window is large enough, ignore it");
                        }

                        continue;
                    }
                    case 21: // STREAM_DATA_BLOCKED
                    {
                        StreamDataBlockedFrame blockedFrame = (StreamDataBlockedFrame) frame;
                        QuicStream stream = streamManager.Get(blockedFrame.StreamId);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a STREAM_DATA_BLOCKED for an unknow stream: " + blockedFrame.StreamId);

                            continue;
                        }

                        if (stream.GetFlowControl().IsReceiveUpdateDue())
                        {
                            // The reply is a MAX_STREAM_DATA frame carrying the stream's current
                            // window. It is queued in pendingFrames and leaves with the next 1-RTT
                            // packet.
                            SendFlowControlUpdate(true, blockedFrame.StreamId);
                        }
                        else
                        {
                            LogVerbose("Received a STREAM_DATA_BLOCKED frame for stream: " + blockedFrame.StreamId + ", but the receive window is large enough, ignore it");
                        }

                        continue;
                    }
                    case 22: // STREAMS_BLOCKED
                    case 23:
                        // STREAMS_BLOCKED of either type is reported and skipped, and no
                        // MAX_STREAMS frame is sent in reply.
                        ReportError(1999, "Received STREAMS_BLOCKED frame");

                        continue;
                    case 24: // NEW_CONNECTION_ID
                    {
                        NewConnectionIdFrame newIdFrame = (NewConnectionIdFrame) frame;
                        // Peer ids are stored under their sequence numbers. Nothing here switches
                        // the destination id to one of them.
                        connectionIds.AddPeerId(newIdFrame.Sequence, newIdFrame.ConnectionId);

                        continue;
                    }
                    // These three frame types are reported through HandleError and skipped. The
                    // remaining frames of the packet are still processed.
                    case 25:
                        HandleError(1999, "Receive unsupported frame: RETIRE_CONN_ID");

                        continue;
                    case 26:
                        HandleError(1999, "Receive unsupported frame: PATH_CHALLENGE");

                        continue;
                    case 27:
                        HandleError(1999, "Receive unsupported frame: PATH_RESPONSE");

                        continue;
                    case 28: // CONNECTION_CLOSE
                    case 29:
                    {
                        ConnectionCloseFrame closeFrame = (ConnectionCloseFrame) frame;
                        // Disconnect(false, ...) stops the sender thread. Its finally block clears
                        // the streams, deactivates the socket, sets state 7 and calls
                        // OnDisconnected with the peer's code and reason.
                        Disconnect(false, closeFrame);

                        continue;
                    }
                    case 30: // HANDSHAKE_DONE
                        if (IsDetached())
                        {
                            // MarkHandshakeFinished discards the Handshake keys and switches the
                            // sender to app data. It runs before state 4 releases the connect wait
                            // in DoAction and before OnConnected fires.
                            MarkHandshakeFinished();

                            state = 4;

                            OnConnected(0, "OK");
                        }
                        else
                        {
                            ReportError(1001, "Ignore HANDSHAKE_DONE frame sent by the client.");
                        }

                        continue;
                    default:
                        // Frame types not listed are skipped without a report.
                        continue;
                }
            }

            // ackTracker.OnPacketReceived records the packet only after all of its frames have been handled.
            ackTracker.OnPacketReceived(packet);

            // Every processed packet restarts the idle period. It also sets lastReceiveTime, which lets the
            // next qualifying send in SendPacket restart it once more.
            if (idleTimeoutMs > 0)
            {
                idleStart = SystemClock.CurrentTimeMillis();
                lastReceiveTime = idleStart;
            }
        }

        /// <summary>
        /// ReportError does nothing in this class unless a subclass overrides it, so the visible
        /// effect here is the INFO log line.
        /// </summary>
        public void HandleError(int code, String message)
        {
            ReportError(code, message);

            LogInfo("ERROR: " + message);
        }

        /// <summary>
        /// The levels are 1 INFO, 2 VERB and 3 DEBUG. A message reaches OnLog only when
        /// GetLogLevel() is at least its level.
        /// </summary>
        public void LogDebug(String message)
        {
            if (GetLogLevel() >= 3)
            {
                OnLog(3, message, "DEBUG");
            }
        }

        public void LogVerbose(String message)
        {
            if (GetLogLevel() >= 2)
            {
                OnLog(2, message, "VERB");
            }
        }

        public void LogInfo(String message)
        {
            if (GetLogLevel() >= 1)
            {
                OnLog(1, message, "INFO");
            }
        }

        /// <summary>
        /// The per-topic switches only narrow DEBUG output. Each method returns true only when
        /// LogLevel is 3 or more and its own option is on.
        /// </summary>
        public bool ShouldLogCongestion()
        {
            return LogLevel >= 3 && logCongestionControl;
        }

        public bool ShouldLogFlowControl()
        {
            return LogLevel >= 3 && logFlowControl;
        }

        public bool ShouldLogRtt()
        {
            return LogLevel >= 3 && logRtt;
        }

        public bool ShouldLogLossDetection()
        {
            return LogLevel >= 3 && logLossDetection;
        }

        public bool ShouldLogReceivedPackets()
        {
            return LogLevel >= 3 && logReceivedPackets;
        }

        /// <summary>
        /// Called from the connect action while SyncRoot is held. The new thread's first pass has
        /// to wait for that lock.
        /// </summary>
        void StartSenderThread()
        {
            senderThread = new System.Threading.Thread(new System.Threading.ThreadStart(RunSender));
            // As a background thread, the sender does not keep the process alive, so this follows
            // the base setting.
            senderThread.IsBackground = base.UseBackgroundThreads;
            senderThread.Name = "QUIC-Sender-Thread";
            senderThread.Start();
        }

        void StopSenderThread()
        {
            // Setting state to 0 ends RunSender's loop. The method then repeats DoEvents() under the lock
            // until RunSender clears senderThread on exit.
            state = 0;

            // The lock is held for the whole wait, so DoAction and RequestProbe cannot enter until
            // the sender has exited.
            lock (((ConnectionBase) this).SyncRoot)
            {
                while (senderThread != null)
                {
                    DoEvents();
                }
            }
        }

        /// <summary>
        /// Each pass holds SyncRoot while it queues blocked-flow frames and ACKs, checks the loss
        /// timer and sends at most one packet. If nothing went out, it waits up to
        /// GetSenderWaitTime() ms.
        /// </summary>
        void RunSender()
        {
            // The sender runs until StopSenderThread sets state to 0.
            while (state != 0)
            {
                // state is checked outside the lock, so a pass that has already started finishes
                // before the loop notices state 0.
                lock (((ConnectionBase) this).SyncRoot)
                {
                    // Blocked frames and ACKs are queued before anything is sent, so the packet
                    // built in this pass can already carry them.
                    QueueBlockedFrames();
                    QueueAckFrames();
                    CheckLossTimer();

                    var sent = false;

                    // probeRequest is a one-shot probe request from RequestProbe. The values 1, 2 and 3
                    // force a send in space 0, 1 or 2. Any other value runs the normal pass.
                    switch (probeRequest)
                    {
                        // The normal pass tries Initial, then Handshake, then either app data or,
                        // before the handshake finishes, a lone 1-RTT ACK. The || stops at the
                        // first space that sent, so one packet leaves per pass.
                        case 0:
                            sent = SendForSpace(0, false);
                            sent = sent || SendForSpace(1, false);

                            if (handshakeFinished)
                            {
                                sent = sent || SendForSpace(2, false);
                            }
                            else
                            {
                                sent = sent || SendPendingAck();
                            }

                            break;
                        case 1:
                            sent = SendForSpace(0, true);
                            break;
                        case 2:
                            sent = SendForSpace(1, true);
                            break;
                        case 3:
                            sent = SendForSpace(2, true);
                            break;
                    }

                    // Resetting probeRequest here means a probe request is served by exactly one pass.
                    probeRequest = 0;

                    // Keep-alive applies only when nothing else was sent in this pass, an idle
                    // timeout is negotiated and KeepAlive is on. For example, with idleTimeoutMs = 30000 a
                    // forced app-space send starts once fewer than 1000 ms remain before idleStart +
                    // 30000.
                    if (!sent && idleTimeoutMs > 0 && idleStart > 0 && keepAlive)
                    {
                        var remaining = idleTimeoutMs + idleStart - SystemClock.CurrentTimeMillis();
                        if (remaining > 0 && remaining < 1000)
                        {
                            sent = SendForSpace(2, true);
                        }
                    }

                    if (!sent)
                    {
                        int wait = GetSenderWaitTime();
                        // A wait of 0, which is always the case before the handshake finishes,
                        // sends the loop straight into its next pass.
                        if (wait > 0)
                        {
                            DictionaryUtil.Wait(((ConnectionBase) this).SyncRoot, wait);
                        }
                    }
                }
            }

            LogDebug("Sender thread exited.");
            // Clearing senderThread is what releases StopSenderThread.
            senderThread = null;
        }

        int GetSenderWaitTime()
        {
            if (!handshakeFinished)
            {
                return 0;
            }

            // A value of 0 from ackTracker.GetLastReceiveTime() means no reference time yet, so the full 20 ms is used.
            long last = ackTracker.GetLastReceiveTime();
            if (last == 0)
            {
                return 20;
            }

            // The sender waits at most 20 ms, and less when the time since ackTracker.GetLastReceiveTime() is shorter.
            // Before the handshake finishes the wait is 0, so the loop runs again at once.
            return (int) System.Math.Min(20, SystemClock.CurrentTimeMillis() - last);
        }

        /// <summary>
        /// Returns true when a packet was sent. Without force, a space with nothing to send returns
        /// false. With force, a space that had nothing else gets a PING packet, so a probe always
        /// produces a send attempt.
        /// </summary>
        bool SendForSpace(int space, bool force)
        {
            bool delayResume = false;

            if (space == 0 || space == 1)
            {
                delayResume = SendHandshakeSpace(space, force);
            }
            else if (space == 2)
            {
                delayResume = SendAppData();
            }

            bool pending = false;

            if (delayResume)
            {
                pending = true;
            }
            else if (force)
            {
                SendPing(space);

                pending = true;
            }

            return pending;
        }

        /// <summary>
        /// Used before the handshake finishes, in place of the app-data pass. It takes the newest
        /// ACK queued in pendingFrames, which is the app-space ACK from QueueAckFrames, and sends
        /// it as its own 1-RTT packet.
        /// </summary>
        bool SendPendingAck()
        {
            AckFrame ackFrame = null;

            // Only the most recently queued ACK frame is taken. Other queued frames stay in pendingFrames.
            for (int i = pendingFrames.Count - 1; i >= 0; i--)
            {
                QuicFrame frame = (QuicFrame) pendingFrames[i];

                if (frame is AckFrame)
                {
                    ackFrame = (AckFrame) frame;

                    pendingFrames.RemoveAt(i);

                    break;
                }
            }

            if (ackFrame != null)
            {
                var packet = BuildOneRttPacket(ackFrame);
                SendPacket(packet);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends one queued Initial or Handshake packet, taking the first of its space in queue
        /// order. With nothing queued and force set, it builds a new packet from loss recovery's
        /// probe candidate instead.
        /// </summary>
        bool SendHandshakeSpace(int space, bool force)
        {
            // A packet already waiting in queuedPackets for this space is sent before any PTO resend is built.
            var index = FindPacketIndex(queuedPackets, space);

            if (index < 0)
            {
                if (!force)
                {
                    return false;
                }

                // With nothing queued, a forced send resends a packet from lossRecovery.GetProbeCandidate(space) under a
                // new packet number. If lossRecovery.GetProbeCandidate returns null, there is nothing to resend.
                var info = lossRecovery.GetProbeCandidate(space);
                if (info == null)
                {
                    return false;
                }

                // The new packet is appended at index queuedPackets.Count, so the lookup below picks it up.
                index = queuedPackets.Count;

                var frames = info.GetPacket().GetFrames();
                // Scanning from the end, only the last ACK frame of the old packet is removed. The
                // other frames, such as CRYPTO, are carried into the resend.
                for (var i = frames.Count - 1; i >= 0; i--)
                {
                    if (frames[i] is AckFrame)
                    {
                        frames.RemoveAt(i);

                        break;
                    }
                }

                QuicPacket resend;
                if (space == 0)
                {
                    // Rebuilding through BuildInitialPacket gives the resend a new number from
                    // NextInitialNumber, plus the current destination id and token.
                    resend = BuildInitialPacket(frames);
                }
                else
                {
                    resend = BuildHandshakePacket(frames);
                }

                if (ShouldLogLossDetection())
                {
                    LogDebug("PTO timeout during handshake, resent an unacked packet: " + info.GetPacket());
                }

                queuedPackets.Add(resend);
            }

            var packet = (QuicPacket) queuedPackets[index];
            queuedPackets.RemoveAt(index);

            // The packet leaves queuedPackets before SendPacket, so it does not stay queued
            // whether the send succeeds or not.
            SendPacket(packet);

            return true;
        }

        bool SendAppData()
        {
            var packet = CollectAppPacket();
            if (packet == null)
            {
                return false;
            }

            SendPacket(packet);

            return true;
        }

        /// <summary>
        /// Builds one 1-RTT packet from pendingFrames, newest first, and then from stream data, or
        /// returns null when nothing fits. Example: GetAvailable() of 700 gives a 700-byte budget.
        /// Pending frames of 40 and 30 bytes leave 630 bytes, and streams are asked for frames
        /// while 128 plus the bytes used stays within 700.
        /// </summary>
        OneRttPacket CollectAppPacket()
        {
            // Each 1-RTT packet carries at most 1200 bytes of frames, and less when the window
            // from congestionWindow.GetAvailable() is smaller.
            var maxBytes = 1200;

            int usedBytes = 0;
            ObjectList frames = new ObjectList();

            var congestWindow = congestionWindow.GetAvailable();
            var congested = false;
            if (congestWindow <= 0)
            {
                congested = true;
            }
            else if (congestWindow < maxBytes)
            {
                maxBytes = (int) congestWindow;
            }

            for (var i = pendingFrames.Count - 1; i >= 0; i--)
            {
                QuicFrame frame = (QuicFrame) pendingFrames[i];
                // While the window is closed, non-ACK frames are passed over and stay queued. The
                // loop stops after the first ACK frame it takes.
                if (congested && !(frame is AckFrame))
                {
                    continue;
                }

                var size = frame.GetEncodedSize();
                if ((usedBytes + size) > maxBytes)
                {
                    // A frame that would overflow the budget ends the scan, so smaller, older
                    // frames behind it wait for a later packet.
                    break;
                }

                frames.Add(frame);
                usedBytes += size;

                pendingFrames.RemoveAt(i);
                if (congested)
                {
                    break;
                }
            }

            // Stream data is added only when flowControl.GetSendCredit() allows more bytes, the window is open and
            // streams are scheduled.
            if (flowControl.GetSendCredit() > 0 && !congested && scheduledStreams.Count > 0)
            {
                // 128 bytes are held back as headroom only in the loop test. Each stream frame may
                // still use up to maxBytes minus usedBytes.
                var overhead = 128;
                while ((overhead + usedBytes) <= maxBytes)
                {
                    // The first stream that has send data
                    int index = 0;
                    var stream = (QuicStream) scheduledStreams[index];
                    // Streams whose own send credit is 0 are passed over in scheduling order. If
                    // all of them are blocked, the loop ends and they remain scheduled.
                    if (stream.GetFlowControl().GetSendCredit() == 0)
                    {
                        while (++index < scheduledStreams.Count)
                        {
                            stream = (QuicStream) scheduledStreams[index];
                            if (stream.GetFlowControl().GetSendCredit() == 0)
                            {
                                continue;
                            }

                            break;
                        }
                    }

                    if (index >= scheduledStreams.Count)
                    {
                        break;
                    }

                    // The chosen stream is taken out here. Below, it is appended to the end if it
                    // still has work, which rotates the streams round-robin across iterations and
                    // packets.
                    scheduledStreams.RemoveAt(index);

                    var limit = maxBytes - usedBytes;
                    // NextFrame is given only the bytes still free in this packet.
                    var streamFrame = stream.NextFrame(limit);

                    if (streamFrame != null)
                    {
                        frames.Add(streamFrame);
                        usedBytes += streamFrame.GetEncodedSize();
                    }
                    else if (stream.IsEnding())
                    {
                        // A stream with no data frame left but a true IsEnding() gets its closing frames
                        // sent and is then reported closed and removed.
                        var closingFrames = stream.GetClosingFrames();

                        for (var i = 0; i < closingFrames.Count; i++)
                        {
                            var f = (QuicFrame) closingFrames[i];

                            frames.Add(f);
                            usedBytes += f.GetEncodedSize();
                        }

                        // OnStreamClosed fires before the removal, while streamManager still knows
                        // the stream id.
                        OnStreamClosed(stream.GetId());
                        streamManager.Remove(stream.GetId());
                    }

                    // A stream stays scheduled while IsEnding() is false and HasDataToSend() is true, or while IsEnding() is
                    // true and it just produced a frame. Otherwise its scheduledStreamIds entry is dropped so
                    // that ScheduleStream can add it again later.
                    if ((!stream.IsEnding() && stream.HasDataToSend()) || (stream.IsEnding() && streamFrame != null))
                    {
                        scheduledStreams.Add(stream);
                    }
                    else
                    {
                        scheduledStreamIds.Remove(stream.GetId());
                    }

                    if (scheduledStreams.Count <= 0)
                    {
                        break;
                    }
                }
            }

            if (frames.Count == 0)
            {
                return null;
            }

            // BuildOneRttPacket assigns the packet number and adds any fresh app-space ACK from
            // ackTracker.
            return BuildOneRttPacket(frames);
        }

        /// <summary>
        /// Builds a PING packet for one space and sends it at once. The Initial gets a 1199-byte
        /// PADDING frame and the other two get 3 bytes. Any other space leaves packet null, and the
        /// catch in SendPacket then reports 508.
        /// </summary>
        void SendPing(int space)
        {
            ObjectList frames = new ObjectList();

            frames.Add(new PingFrame());

            QuicPacket packet = null;

            switch (space)
            {
                case 0:
                    frames.Add(new PaddingFrame(1199));
                    packet = BuildInitialPacket(frames);
                    break;
                case 1:
                    frames.Add(new PaddingFrame(3));
                    packet = BuildHandshakePacket(frames);
                    break;
                case 2:
                    frames.Add(new PaddingFrame(3));
                    packet = BuildOneRttPacket(frames);
                    break;
            }

            SendPacket(packet);
        }

        /// <summary>
        /// Queues a DATA_BLOCKED frame when the connection limit newly blocks sending, and a
        /// STREAM_DATA_BLOCKED frame for each scheduled stream that is newly blocked. Each frame
        /// carries the current send limit.
        /// </summary>
        void QueueBlockedFrames()
        {
            if (flowControl.IsNewlyBlocked())
            {
                QueuePendingFrame(new DataBlockedFrame(flowControl.GetSendLimit()));
            }

            for (var i = 0; i < scheduledStreams.Count; i++)
            {
                var stream = (QuicStream) scheduledStreams[i];
                if (stream.GetFlowControl().IsNewlyBlocked())
                {
                    var frame = new StreamDataBlockedFrame(stream.GetId(), stream.GetFlowControl().GetSendLimit());
                    QueuePendingFrame(frame);
                }
            }
        }

        /// <summary>
        /// Runs at the start of every sender pass, so the ACKs that ackTracker can build are turned
        /// into packets or frames before anything is sent in that pass.
        /// </summary>
        void QueueAckFrames()
        {
            if (!handshakeFinished)
            {
                // Before the handshake finishes, Initial and Handshake ACKs become standalone
                // packets in queuedPackets. An app-space ACK is always queued as a frame instead.
                var first = ackTracker.BuildAckFrame(0, true);
                if (first != null)
                {
                    // ackTracker.BuildAckFrame is called with true here, as in SendCryptoData and BuildOneRttPacket.
                    queuedPackets.Add(BuildInitialAckPacket((QuicFrame) first));
                }

                var second = ackTracker.BuildAckFrame(1, true);
                if (second != null)
                {
                    queuedPackets.Add(BuildHandshakeAckPacket(second));
                }
            }

            var appPendingFrame = ackTracker.BuildAckFrame(2, true);
            if (appPendingFrame != null)
            {
                QueuePendingFrame(appPendingFrame);
            }
        }

        void CheckLossTimer()
        {
            // lossRecovery.TimerDeadline is a time in clock milliseconds. A value of 0 or less means no loss timer is
            // set.
            if (lossRecovery.TimerDeadline > 0 && SystemClock.CurrentTimeMillis() > lossRecovery.TimerDeadline)
            {
                lossRecovery.OnTimerFired();
            }
        }

        /// <summary>
        /// Builds the next handshake step according to state. States 1 and 2 queue an Initial with
        /// a new ClientHello, state 3 queues a Handshake packet carrying data, and state 4 builds a
        /// 1-RTT packet and sends it immediately. Any other state does nothing.
        /// </summary>
        public void SendCryptoData(byte[] data)
        {
            QuicPacket packet = null;

            switch (state)
            {
                case 1:
                case 2:
                {
                    var frames = new ObjectList();

                    // The current source id goes into the transport parameters before
                    // tls.BuildClientHello receives them.
                    this.localParameters.InitialSourceConnectionId = connectionIds.GetSourceId();
                    LogVerbose("Transport Parameter: " + this.localParameters);

                    var clientHello = tls.BuildClientHello(this.localParameters);

                    var cryptoFrame = new CryptoFrame(0, clientHello);

                    frames.Add(cryptoFrame);

                    var ackFrame = ackTracker.BuildAckFrame(0, true);
                    if (ackFrame != null)
                    {
                        frames.Add(ackFrame);
                    }

                    // The padding brings the frames to 1200 bytes. Example: a 300-byte ClientHello
                    // with a 20-byte ACK gets 880 bytes of padding.
                    frames.Add(new PaddingFrame(1200 - clientHello.Length - (ackFrame == null ? 0 : ackFrame.GetEncodedSize())));

                    var initialPacket = BuildInitialPacket(frames);

                    // Initial keys are derived from this packet's destination id. After a RETRY,
                    // that id is the RETRY's source id.
                    tls.DeriveInitialKeys(initialPacket.GetDestinationId());
                    queuedPackets.Add(initialPacket);
                }
                    break;
                case 3:
                {
                    var frames = new ObjectList();

                    var cryptoFrame = new CryptoFrame(0, data);

                    frames.Add(cryptoFrame);

                    var ackFrame = ackTracker.BuildAckFrame(1, true);
                    if (ackFrame != null)
                    {
                        frames.Add(ackFrame);
                    }

                    // The Handshake packet is padded to 1200 bytes like the Initial. This uses
                    // data.Length, so data must not be null when state is 3.
                    frames.Add(new PaddingFrame(1200 - data.Length - (ackFrame == null ? 0 : ackFrame.GetEncodedSize())));

                    var handshakePacket = BuildHandshakePacket(frames);
                    queuedPackets.Add(handshakePacket);

                    if (IsDetached())
                    {
                        // A detached connection discards its Initial keys once its Handshake
                        // packet is queued. Any Initial still in queuedPackets is dropped, and
                        // Initial packets received later are ignored.
                        DiscardKeys(0);
                    }
                }
                    break;
                case 4:
                {
                    var appPacket = new OneRttPacket();
                    {
                        appPacket.SetDestinationId(connectionIds.GetDestinationId());
                        appPacket.SetPacketNumber(lossRecovery.NextAppNumber++);

                        appPacket.SetDestinationId(connectionIds.GetDestinationId());
                    }
                    packet = appPacket;
                    SendPacket(packet);
                }
                    break;
            }
        }

        /// <summary>
        /// Encodes one packet into the shared buffer, records it with loss recovery, and sends it
        /// through the router or directly. Any exception, including one from encoding or a send
        /// error other than 135, is reported as 508 and not rethrown.
        /// </summary>
        void SendPacket(QuicPacket packet)
        {
            try
            {
                // sendBuffer is one 1500-byte buffer shared by every send. It is reset and refilled for
                // each packet.
                sendBuffer.Reset();
                packet.Encode(sendBuffer, tls);

                // lossRecovery.OnPacketSent records the packet before it reaches the wire or the router.
                lossRecovery.OnPacketSent(packet);

                if (GetLogLevel() >= 2)
                {
                    LogVerbose("==>" + packet);
                }

                if (packetRouter != null)
                {
                    byte[] encoded = sendBuffer.ToArray();

                    // The router path passes ToArray(). The direct path passes the buffer's array
                    // together with WrittenLength().
                    packetRouter.SendPacketTo(encoded, GetRemoteHostName(), GetLocalPort());
                }
                else
                {
                    // Send data directly
                    while (true)
                    {
                        try
                        {
                            // After a send fails with 135, socketWritable stays false until OnReadyToSend sets
                            // it. Only then is the same buffer sent again.
                            while (!socketWritable)
                            {
                                DoEvents();
                            }

                            SendBytes(((IBufferView) sendBuffer).GetArray(), 0, sendBuffer.WrittenLength());

                            break;
                        }
                        catch (ErrorCodeException ex)
                        {
                            if (ex.GetErrorCode() != 135)
                            {
                                throw ex;
                            }

                            socketWritable = false;
                        }
                    }
                }

                // Only the first send for which packet.IsAckEliciting() is true after a receive restarts the
                // idle clock. Setting lastReceiveTime to 0 stops later sends from pushing it further.
                if (lastReceiveTime > 0 && packet.IsAckEliciting())
                {
                    // Example: a receive at 5000 ms sets idleStart and lastReceiveTime to 5000. A
                    // send at 5200 moves idleStart to 5200 and zeroes lastReceiveTime, so a send
                    // at 5400 leaves idleStart at 5200.
                    idleStart = SystemClock.CurrentTimeMillis();
                    lastReceiveTime = 0;
                }
            }
            catch (Exception)
            {
                ReportError(508, "Failed to send packet.");
            }
        }

        /// <summary>
        /// Returns the index of the first packet whose type matches the space, or -1 when none
        /// matches. Any space other than 0, 1 or 2 matches index 0 of a non-empty list.
        /// </summary>
        int FindPacketIndex(ObjectList packets, int space)
        {
            if (packets == null || packets.Count == 0)
            {
                return -1;
            }

            int idx;
            for (idx = 0; idx < packets.Count; idx++)
            {
                QuicPacket packet = (QuicPacket) packets[idx];

                if (space == 0)
                {
                    if (packet is InitialPacket)
                    {
                        break;
                    }
                }
                else if (space == 1)
                {
                    if (packet is HandshakePacket)
                    {
                        break;
                    }
                }
                else if (space == 2)
                {
                    if (packet is OneRttPacket)
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            return idx >= packets.Count ? -1 : idx;
        }

        /// <summary>
        /// The ACK is padded up to 1200 bytes. Example: a 25-byte ACK gets 1175 bytes of padding.
        /// </summary>
        InitialPacket BuildInitialAckPacket(QuicFrame ackFrame)
        {
            ObjectList frames = new ObjectList();
            frames.Add(ackFrame);

            frames.Add(new PaddingFrame(1200 - ackFrame.GetEncodedSize()));

            return BuildInitialPacket(frames);
        }

        /// <summary>
        /// Sets the version, both connection ids, the next Initial packet number and the retry
        /// token, then adds the frames in list order. The token is empty until a RETRY supplies
        /// one.
        /// </summary>
        InitialPacket BuildInitialPacket(ObjectList frames)
        {
            InitialPacket packet = new InitialPacket();
            {
                packet.SetVersion(version);

                packet.SetSourceId(connectionIds.GetSourceId());
                packet.SetDestinationId(connectionIds.GetDestinationId());

                ((QuicPacket) packet).SetPacketNumber(lossRecovery.NextInitialNumber++);

                packet.SetToken(retryToken);
            }

            for (var i = 0; i < frames.Count; i++)
            {
                var f = (QuicFrame) frames[i];

                ((QuicPacket) packet).AddFrame(f);
            }

            return packet;
        }

        /// <summary>
        /// Unlike BuildInitialAckPacket, this ACK-only Handshake packet is not padded.
        /// </summary>
        HandshakePacket BuildHandshakeAckPacket(QuicFrame ackFrame)
        {
            ObjectList frames = new ObjectList();
            frames.Add(ackFrame);

            return BuildHandshakePacket(frames);
        }

        HandshakePacket BuildHandshakePacket(ObjectList frames)
        {
            HandshakePacket packet = new HandshakePacket();
            {
                packet.SetVersion(version);

                packet.SetSourceId(connectionIds.GetSourceId());
                packet.SetDestinationId(connectionIds.GetDestinationId());

                ((QuicPacket) packet).SetPacketNumber(lossRecovery.NextHandshakeNumber++);

                packet.SetSourceId(connectionIds.GetSourceId());
                packet.SetDestinationId(connectionIds.GetDestinationId());
            }

            for (var i = 0; i < frames.Count; i++)
            {
                var f = (QuicFrame) frames[i];

                ((QuicPacket) packet).AddFrame(f);
            }

            return packet;
        }

        OneRttPacket BuildOneRttPacket(QuicFrame frame)
        {
            ObjectList frames = new ObjectList();
            frames.Add(frame);

            return BuildOneRttPacket(frames);
        }

        /// <summary>
        /// Any pending app-space ACK from ackTracker is appended to the caller's own list, so the
        /// list passed in grows by that frame. Packet numbers come from NextAppNumber.
        /// </summary>
        OneRttPacket BuildOneRttPacket(ObjectList frames)
        {
            var ackFrame = ackTracker.BuildAckFrame(2, true);
            if (ackFrame != null)
            {
                frames.Add(ackFrame);
            }

            OneRttPacket packet = new OneRttPacket();
            {
                packet.SetDestinationId(connectionIds.GetDestinationId());
                packet.SetPacketNumber(lossRecovery.NextAppNumber++);
                packet.SetDestinationId(connectionIds.GetDestinationId());
            }

            for (var i = 0; i < frames.Count; i++)
            {
                packet.AddFrame((QuicFrame) frames[i]);
            }

            return packet;
        }

        /// <summary>
        /// A detached connection may send once the handshake is finished or a Handshake-space ACK
        /// has arrived. A connection with a router always may.
        /// </summary>
        public bool CanSendData()
        {
            if (IsDetached())
            {
                return handshakeFinished || handshakeAckReceived;
            }

            return true;
        }

        public bool IsHandshakeFinished()
        {
            return handshakeFinished;
        }

        public bool IsSendEnabledFlag()
        {
            return socketWritable;
        }

        public TlsSession GetTlsHandler()
        {
            return tls;
        }

        public RttEstimator GetRttEstimator()
        {
            return rttEstimator;
        }

        public FlowControlledConnection GetFlowController()
        {
            return flowControl;
        }

        public TransportParameters GetPeerTransportParams()
        {
            return peerParameters;
        }

        public long GetAvailableSendBytes()
        {
            if (!IsSendEnabledFlag())
            {
                return 0;
            }

            // The sendable amount is the smaller of the send window and flowControl.GetSendCredit(), or 0 while
            // sending is held back after code 135.
            return System.Math.Min(congestionWindow.GetAvailable(), flowControl.GetSendCredit());
        }

        /// <summary>
        /// Adds the sent packet's Size to the bytes in flight. CollectAppPacket takes its budget
        /// from GetAvailable() on the same congestionWindow.
        /// </summary>
        public void AddBytesInFlight(SentPacketInfo sentPacket)
        {
            congestionWindow.AddInFlight(sentPacket.Size);
        }

        /// <summary>
        /// Receives packets counted as acknowledged, including those taken on STOP_SENDING. The
        /// congestion window is updated first. Then, for 1-RTT packets only, each STREAM frame is
        /// marked acknowledged on its stream and each ACK frame is passed to
        /// ackTracker.OnAckAcknowledged with the packet's space.
        /// </summary>
        public void ProcessAckedPackets(ObjectList sentPackets)
        {
            congestionWindow.OnPacketsAcked(sentPackets);

            for (var i = 0; i < sentPackets.Count; i++)
            {
                var sentPacket = (SentPacketInfo) sentPackets[i];
                var packet = sentPacket.GetPacket();
                if (packet is OneRttPacket)
                {
                    var frames = packet.GetFrames();

                    for (var j = 0; j < frames.Count; j++)
                    {
                        var frame = (QuicFrame) frames[j];
                        if (frame is StreamFrame)
                        {
                            var streamFrame = (StreamFrame) frame;

                            // Stream may be closed already.
                            var stream = streamManager.Get(streamFrame.StreamId);

                            if (stream != null)
                            {
                                stream.OnFrameAcked(streamFrame);
                            }
                            else
                            {
                                LogVerbose("Discard Ack Frames: " + streamFrame);
                            }
                        }
                        else if (frame is AckFrame)
                        {
                            ackTracker.OnAckAcknowledged(packet.GetSpace(), (AckFrame) frame);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The congestion window sees the loss first. Lost Initial and Handshake packets are
        /// requeued whole under new numbers, while a lost 1-RTT packet is split into its frames.
        /// Example: a lost Initial numbered 3, with NextInitialNumber at 7, is queued as number 7
        /// and the counter moves to 8.
        /// </summary>
        public void ProcessLostPackets(ObjectList lostPackets)
        {
            congestionWindow.OnPacketsLost(lostPackets);

            for (var i = 0; i < lostPackets.Count; i++)
            {
                var sentPacket = (SentPacketInfo) lostPackets[i];
                var packet = sentPacket.GetPacket();
                var oldNumber = packet.GetPacketNumber();

                if (packet is InitialPacket)
                {
                    // A lost Initial is resent whole under a new packet number from NextInitialNumber.
                    packet.SetPacketNumber(lossRecovery.NextInitialNumber++);

                    queuedPackets.Add(packet);

                    LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + packet.GetPacketNumber() + ")");
                }
                else if (packet is HandshakePacket)
                {
                    // A lost Handshake packet is resent whole under a new number from NextHandshakeNumber.
                    packet.SetPacketNumber(lossRecovery.NextHandshakeNumber++);

                    queuedPackets.Add(packet);

                    LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + packet.GetPacketNumber() + ")");
                }
                else if (packet is OneRttPacket)
                {
                    var frames = packet.GetFrames();

                    for (var j = 0; j < frames.Count; j++)
                    {
                        var frame = (QuicFrame) frames[j];
                        // Stream frames from a lost 1-RTT packet go back to their stream for
                        // resending. Other frames are queued in pendingFrames to ride in a later packet.
                        if (frame is StreamFrame)
                        {
                            var streamFrame = (StreamFrame) frame;
                            var stream = streamManager.Get(streamFrame.StreamId);

                            // The stream may be closed already: nothing of it is left to resend.
                            if (stream == null)
                            {
                                continue;
                            }

                            stream.OnFrameLost(streamFrame);

                            // Scheduling the stream again lets a later CollectAppPacket pass pick
                            // up the data that OnFrameLost returned to it.
                            ScheduleStream(stream);
                        }
                        else
                        {
                            // Every frame that is not a STREAM frame is requeued unchanged,
                            // including PING, PADDING and ACK.
                            pendingFrames.Add(frame);
                        }
                    }
                }
                else
                {
                    HandleError(-1, "Unhandled loss packet for: " + packet.Describe());
                }
            }
        }

        /// <summary>
        /// Sets a one-shot probe for the next sender pass, under SyncRoot. Space 0 becomes
        /// probeRequest 1, space 1 becomes 2 and space 2 becomes 3. A later request before that
        /// pass overwrites an earlier one, and a non-forced request for space 2 is rejected.
        /// </summary>
        public void RequestProbe(int space, bool force)
        {
            lock (((ConnectionBase) this).SyncRoot)
            {
                if (!force && space == 2)
                {
                    HandleError(-1, "Error: Required to sending APP ack eliciting packet when it's not PTO timeout");

                    return;
                }

                switch (space)
                {
                    case 0:
                        probeRequest = 1;
                        break;
                    case 1:
                        probeRequest = 2;
                        break;
                    case 2:
                        probeRequest = 3;
                        break;
                }
            }
        }

        public void OnIdle()
        {
        }

        /// <summary>
        /// Called here with space 0 from SendCryptoData and with space 1 from
        /// MarkHandshakeFinished. Any other space only clears loss state and queued packets,
        /// without setting a discard flag.
        /// </summary>
        public void DiscardKeys(int space)
        {
            // The packets in flight for the discarded space go to congestionWindow.OnPacketsDiscarded so that it can account for
            // them.
            var info = lossRecovery.DiscardSpace(space);

            congestionWindow.OnPacketsDiscarded(info);

            // Remove from packetList and waiting queue.
            for (var i = queuedPackets.Count - 1; i >= 0; i--)
            {
                // Packets still waiting in queuedPackets for that space are dropped with the keys.
                var packet = (QuicPacket) queuedPackets[i];
                if (packet.GetSpace() == space)
                {
                    queuedPackets.RemoveAt(i);
                }
            }

            if (space == 0)
            {
                // initialKeysDiscarded stops later Initial packets from being processed. handshakeKeysDiscarded does the same for
                // Handshake packets.
                initialKeysDiscarded = true;
                LogVerbose("Discard Initial Key");
            }
            else if (space == 1)
            {
                handshakeKeysDiscarded = true;
                LogVerbose("Discard Handshake Key");
            }
        }

        public bool IsZeroRttRejected()
        {
            return false;
        }

        /// <summary>
        /// Queues a MAX_DATA or MAX_STREAM_DATA frame carrying the current receive window, and it
        /// leaves with the next 1-RTT packet. In the stream case, streamId must name a stream that
        /// streamManager still holds.
        /// </summary>
        public void SendFlowControlUpdate(bool forStream, long streamId)
        {
            if (!forStream)
            {
                QueuePendingFrame(new MaxDataFrame(flowControl.CurrentWindow()));
            }
            else
            {
                var stream = streamManager.Get(streamId);
                QueuePendingFrame(new MaxStreamDataFrame(streamId, stream.GetFlowControl().CurrentWindow()));
            }
        }

        public void ApplyPeerTransportParams()
        {
            peerParameters = tls.GetPeerParameters();

            LogVerbose("Transport Parameter (Peer): " + peerParameters);

            // The peer's InitialMaxData becomes the connection's send limit, and MAX_DATA frames
            // update it later.
            flowControl.UpdateSendLimit(peerParameters.InitialMaxData);

            // The idle timeout is the smaller of the peer's and the local value. If either side is
            // 0, idleTimeoutMs becomes 0, and WaitForTimeout's idle check and the keep-alive in RunSender stay off. For
            // example, peer 30000 and local 10000 give 10000.
            if (peerParameters.MaxIdleTimeout != 0 || this.localParameters.MaxIdleTimeout != 0)
            {
                idleTimeoutMs = peerParameters.MaxIdleTimeout < this.localParameters.MaxIdleTimeout ? peerParameters.MaxIdleTimeout : this.localParameters.MaxIdleTimeout;
            }
            else
            {
                idleTimeoutMs = 0;
            }

            // Local limits are applied to streamManager first, then the peer's.
            streamManager.SetLocalMaxBidi(this.localParameters.InitialMaxStreamsBidi);
            streamManager.SetLocalMaxUni(this.localParameters.InitialMaxStreamsUni);

            streamManager.SetPeerMaxBidi(peerParameters.InitialMaxStreamsBidi);
            streamManager.SetPeerMaxUni(peerParameters.InitialMaxStreamsUni);
        }

        /// <summary>
        /// Replays the app datagrams parked before the 1-RTT key existed. A connection with a
        /// router then marks the handshake finished here, while a detached connection waits for
        /// HANDSHAKE_DONE instead.
        /// </summary>
        public void FinishHandshake()
        {
            OnKeyAvailable(2);

            if (!IsDetached())
            {
                MarkHandshakeFinished();
            }
        }

        public void MarkHandshakeFinished()
        {
            // handshakeFinished is set before the Handshake key is discarded. From then on RunSender sends app
            // data and the receive path stops queueing undecryptable packets.
            handshakeFinished = true;

            // Both reassembly buffers are cleared. Handshake packets arriving afterwards are
            // dropped in ProcessPacket anyway, once DiscardKeys(1) sets handshakeKeysDiscarded.
            initialCrypto.Reset();
            handshakeCrypto.Reset();

            DiscardKeys(1);
        }

        /// <summary>
        /// Frames queued here leave with the next 1-RTT packet that CollectAppPacket builds, newest
        /// first and within the packet budget.
        /// </summary>
        public void QueuePendingFrame(QuicFrame frame)
        {
            pendingFrames.Add(frame);
        }

        /// <summary>
        /// Replays the datagrams that ReceivePacket parked once the key for their level exists:
        /// level 1 replays the Handshake ones and level 2 the app ones. After each replay,
        /// ThrowPendingException raises any error recorded during it, so one bad datagram is logged
        /// and the rest still run. The list is cleared only after the loop.
        /// </summary>
        public void OnKeyAvailable(int level)
        {
            if (level == 1)
            {
                LogDebug("Handshake key is available");

                if (pendingHandshakeDatagrams.Count > 0)
                {
                    LogDebug("Pending Handshake packets count: " + pendingHandshakeDatagrams.Count + ", try to decrypt them");

                    for (var i = 0; i < pendingHandshakeDatagrams.Count; i++)
                    {
                        try
                        {
                            ReceivePacket((byte[]) pendingHandshakeDatagrams[i], GetRemoteAddressText(), GetRemotePort());

                            ((ConnectionBase) this).ThrowPendingException();
                        }
                        catch (Exception ex)
                        {
                            HandleError(ErrorCodeException.GetSocketErrorCode(ex), "Failed to parse the queued handshake packet: " + ErrorCodeException.MessageOf(ex));
                        }
                    }

                    pendingHandshakeDatagrams.Clear();
                }
            }
            else if (level == 2)
            {
                LogDebug("App key is available");

                if (pendingAppDatagrams.Count > 0)
                {
                    LogDebug("Pending App packets count: " + pendingAppDatagrams.Count + ", try to decrypt them");

                    for (var i = 0; i < pendingAppDatagrams.Count; i++)
                    {
                        try
                        {
                            ReceivePacket((byte[]) pendingAppDatagrams[i], GetRemoteAddressText(), GetRemotePort());

                            ((ConnectionBase) this).ThrowPendingException();
                        }
                        catch (Exception ex)
                        {
                            HandleError(ErrorCodeException.GetSocketErrorCode(ex), "Failed to parse the queued App packet: " + ErrorCodeException.MessageOf(ex));
                        }
                    }

                    pendingAppDatagrams.Clear();
                }
            }
        }

        void ScheduleStream(QuicStream stream)
        {
            // scheduledStreamIds keeps scheduledStreams free of duplicates. A stream id is added to scheduledStreams only when it is absent
            // from scheduledStreamIds.
            if (DictionaryUtil.GetEntry(scheduledStreamIds, stream.GetId()) == null)
            {
                DictionaryUtil.SetEntry(scheduledStreamIds, stream.GetId(), stream.GetId());

                scheduledStreams.Add(stream);
            }
        }

        void ResetState()
        {
            // The TLS session object is kept across resets and reset with Reset(). Every other part
            // of the protocol state is rebuilt.
            if (tls == null)
            {
                tls = new TlsSession(this);
            }
            else
            {
                tls.Reset();
            }

            // peerParameters stays null until ApplyPeerTransportParams runs, and Disconnect checks
            // for that before reading MaxAckDelay.
            peerParameters = null;

            connectionIds = new QuicConnectionIds();
            streamManager = new StreamManager(this);
            lossRecovery = new LossRecovery(this);
            ackTracker = new AckTracker(this);
            rttEstimator = new RttEstimator();
            congestionWindow = new CongestionWindow(this);
            // The connection window starts at initialConnectionWindow and can grow up to maxConnectionWindow. The defaults are 524288
            // and 15728640 bytes.
            flowControl = new FlowControlledConnection(this, initialConnectionWindow, maxConnectionWindow);

            // A probe requested before the reset is dropped.
            probeRequest = 0;

            handshakeFinished = false;
            handshakeAckReceived = false;
            scheduledStreamIds = new System.Collections.Hashtable();
            scheduledStreams = new ObjectList();
            pendingFrames = new ObjectList();
            queuedPackets = new ObjectList();

            initialKeysDiscarded = false;
            handshakeKeysDiscarded = false;

            idleTimeoutMs = -1;
            lastReceiveTime = -1;
            idleStart = -1;

            // retryToken returns to ConnectionBase.EmptyBytes, dropping any token received in a RETRY.
            retryToken = ConnectionBase.EmptyBytes;

            // The crypto buffers and pending datagram lists are emptied and reused rather than
            // replaced.
            initialCrypto.Reset();
            handshakeCrypto.Reset();
            pendingHandshakeDatagrams.Clear();
            pendingAppDatagrams.Clear();
        }

        /// <summary>
        /// The On methods below are empty hooks for a subclass. This class itself calls
        /// OnConnected, OnDisconnected, OnLog, OnStreamOpened, OnStreamData and OnStreamClosed.
        /// </summary>
        public virtual void OnConnected(int code, String message)
        {
            // do nothing
        }

        public virtual void OnTraceEvent(String name, int code, String detail)
        {
            // nothing
        }

        public virtual void OnDisconnected(int code, String message)
        {
            // nothing
        }

        /// <summary>
        /// ReportError does nothing here, so codes passed by HandleError, SendPacket (508) and the
        /// frame handlers only reach an application when a subclass overrides it.
        /// </summary>
        public override void ReportError(int code, String message)
        {
            // nothing
        }

        /// <summary>
        /// Ends the hold that starts after a 135 send error. The direct path in SendPacket waits
        /// for this before resending the same buffer, and GetAvailableSendBytes reports 0 until
        /// then.
        /// </summary>
        public override void OnReadyToSend()
        {
            socketWritable = true;
        }

        public virtual void OnLog(int level, String message, String levelName)
        {
            // nothing
        }

        public virtual void OnStreamAborted(long streamId)
        {
            // nothing
        }

        public virtual void OnStreamOpened(long streamId)
        {
            // nothing
        }

        public virtual void OnStreamData(long streamId, byte[] data, int offset, int length)
        {
            // nothing
        }

        public virtual void OnStreamClosed(long streamId)
        {
            // nothing
        }

        public virtual void OnAlertMessage(String message)
        {
            // nothing
        }

        public virtual void OnSSLServerAuthentication(byte[] data, String first, String second, String third, bool[] result)
        {
            // nothing
        }

        public virtual void OnKeyDerived(String label, byte[] data, String first, String second, String third, bool[] result)
        {
            // nothing
        }

        public virtual void OnSessionTicket(String first, String second)
        {
            // nothing
        }

        public virtual void OnVersionNegotiation(String first, String second, String third, int[] numbers, String[] firstList, String[] secondList, String[] thirdList)
        {
            // nothing
        }
    }
}
