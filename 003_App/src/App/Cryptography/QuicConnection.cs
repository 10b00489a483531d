using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace App.Cryptography
{
    partial class QuicConnection : BaseConnection
    {
        public QuicConnection(object owner, object context, InitialPacketRouter router)
                : base(owner, context)
        {
            ats = null;
            att = 1;
            atu = false;
            atv = null;
            q = new TransportParameters();
            g = null;
            atw = new CryptoKeys();
            Y = null;
            atx = null;
            aty = null;
            atz = new CongestionController();
            aua = null;
            aub = null;
            X = false;
            auc = 0;
            aud = null;
            aue = 0;
            K = true;
            auf = false;
            aug = false;
            auh = new System.Collections.Hashtable();
            s = new ObjectList();
            aui = new ObjectList();
            e = new ObjectList();
            auj = false;
            m = false;
            auk = -1;
            aul = -1;
            aum = -1;
            aun = ConnectionBase.ak;
            // The window defaults in bytes are 524288 for the connection start, 15728640 for its
            // maximum, 524288 for a stream start and 6291456 for a stream maximum.
            auo = 512 * 1024;
            aup = 15 * 1024 * 1024;
            auq = 512 * 1024;
            aur = 6 * 1024 * 1024;
            aus = false;
            n = true;
            aut = true;
            auu = true;
            auv = true;
            auw = true;
            aux = true;
            auy = 0;
            // auz is MaxCloseDelay in seconds. It caps the wait after a local CONNECTION_CLOSE.
            auz = 3;
            // One 1500-byte buffer is reused for every encoded outgoing packet.
            G = new PacketBuffer(new byte[1500]);
            ava = new CryptoStreamBuffer();
            avb = new CryptoStreamBuffer();
            avc = new ObjectList();
            avd = new ObjectList();
            ave = 0;
            avf = null;
            avg = 0;
            avh = 0;
            avi = false;
            avj = false;
            avk = 0;
            ats = router;
            ResetState();
        }

        public ObjectList GetOpenStreams()
        {
            ObjectList streams = Y.q();
            return streams;
        }

        public bool IsConnected()
        {
            return auc == 4;
        }

        public void SetServerName(String name)
        {
            atv.w(name);
        }

        public int GetLocalStreamLimit()
        {
            return q.s;
        }

        public long GetInitialStreamWindow()
        {
            return auq;
        }

        public long GetMaxStreamWindow()
        {
            return aur;
        }

        /// <summary>
        /// Reuse restores the defaults for ConnectionTimeout (0), UseBidirectionalStream (true) and
        /// MaxCloseDelay (3). The other settings keep their values.
        /// </summary>
        public override void ResetForReuse()
        {
            auy = 0;
            aux = true;
            auz = 3;

            ResetState();
        }

        public void Close()
        {
            // Close does nothing unless the connection is in state 4.
            if (!IsConnected())
            {
                return;
            }

            DoAction(1);
        }

        public long OpenStream()
        {
            // aux chooses between a bidirectional and a unidirectional stream. Y.x returns null
            // once the stream limit is reached.
            QuicStream stream = Y.x(aux, IsDetached());

            if (stream == null)
            {
                throw new QuicException(202, "The number of streams created exceeded the maximum allowed value");
            }
            else
            {
                return stream.S();
            }
        }

        public long OpenUnidirectionalStream()
        {
            QuicStream stream = Y.x(false, IsDetached());

            if (stream == null)
            {
                throw new QuicException(202, "The number of streams created exceeded the maximum allowed value");
            }
            else
            {
                return stream.S();
            }
        }

        public void SendOnStream(long streamId, byte[] data, int offset, int length)
        {
            // Null or zero-length data is ignored without error, so no empty frame is sent.
            if (data == null || data.Length == 0)
            {
                return;
            }

            QueueStreamData(streamId, data, offset, length, false);
        }

        public void QueueStreamData(long streamId, byte[] data, int offset, int length, bool fin)
        {
            // Arguments reach DoAction through these fields, because DoAction takes only an action
            // code.
            ave = streamId;
            avf = data;
            avg = offset;
            avh = length;
            avi = fin;

            DoAction(2);
        }

        public void SendStreamDataInternal(long streamId, byte[] data, int offset, int length, bool fin)
        {
            // avj makes DoAction choose WriteStreamDirect. The finally block clears it even if the
            // write throws.
            avj = true;

            try
            {
                QueueStreamData(streamId, data, offset, length, fin);
            }
            finally
            {
                avj = false;
            }
        }

        public void ResetStream(long streamId, long errorCode)
        {
            ave = streamId;
            avk = errorCode;

            DoAction(4);
        }

        public void Connect(String host, int port)
        {
            // Connecting again while already connected does nothing. The host and port are not
            // changed.
            if (IsConnected())
            {
                return;
            }

            SetRemoteHost(host);
            SetRemotePort(port);

            DoAction(0);
        }

        internal override void WaitForTimeout(int ff)
        {
            base.WaitForTimeout(ff);

            // The check only runs after the peer parameters set auk above 0 and a packet has
            // stamped aum. Both start at -1.
            if (auk > 0 && aum > 0)
            {
                if (auk + aum < SystemClock.L())
                {
                    // Clearing aum before throwing makes later calls skip this check. Otherwise
                    // every call would raise the same timeout again.
                    aum = 0;

                    throw new QuicException(1005, "Idle timeout");
                }
            }
        }

        protected internal override String ApplyOption(ConfigRequest request)
        {
            if (request.t("ConnectionTimeout"))
            {
                if (request.g())
                {
                    return "" + auy;
                }

                auy = request.P();
            }
            else if (request.t("IdleTimeout"))
            {
                if (request.g())
                {
                    // IdleTimeout is the local value offered in the transport parameters. It only
                    // takes effect after ApplyPeerTransportParams.
                    return "" + this.q.x;
                }

                this.q.x = request.P();
            }
            else if (request.t("KeepAlive"))
            {
                if (request.g())
                {
                    return aus ? "True" : "False";
                }

                aus = request.q();
            }
            else if (request.t("LogCongestionControl"))
            {
                if (request.g())
                {
                    return n ? "True" : "False";
                }

                n = request.q();
            }
            else if (request.t("LogFlowControl"))
            {
                if (request.g())
                {
                    return aut ? "True" : "False";
                }

                aut = request.q();
            }
            else if (request.t("LogRTT"))
            {
                if (request.g())
                {
                    return auu ? "True" : "False";
                }

                auu = request.q();
            }
            else if (request.t("LogLossDetection"))
            {
                if (request.g())
                {
                    return auv ? "True" : "False";
                }

                auv = request.q();
            }
            else if (request.t("LogReceivedPackets"))
            {
                if (request.g())
                {
                    return auw ? "True" : "False";
                }

                auw = request.q();
            }
            else if (request.t("UseBidirectionalStream"))
            {
                if (request.g())
                {
                    return aux ? "True" : "False";
                }

                aux = request.q();
            }
            else if (request.t("MaxCloseDelay"))
            {
                if (request.g())
                {
                    return "" + auz;
                }

                auz = request.P();
            }
            else if (request.g() && (request.t("SSLNegotiatedVersion") || request.t("SSLNegotiatedCipher") ||
                                 request.t("SSLNegotiatedCipherEncAlg") || request.t("SSLNegotiatedCipherSuite") ||
                                 request.t("SSLNegotiatedKeySize") ||
                                 request.t("SSLNegotiatedKeyExchange") || request.t("SSLNegotiatedKeyExchangeSize")))
            {
                System.Collections.Hashtable sslInfo = null;

                if (atv != null)
                {
                    sslInfo = atv.Hw();
                }

                // Before a TLS session exists, or when it has no negotiated info, every SSL query
                // returns an empty string.
                if (sslInfo == null)
                {
                    return "";
                }

                // SSLNegotiatedCipherEncAlg returns the SSLNegotiatedCipher value from the same
                // table.
                if (request.t("SSLNegotiatedCipherEncAlg") && sslInfo.ContainsKey("SSLNegotiatedCipher"))
                {
                    return (String) DictionaryUtil.q(sslInfo, "SSLNegotiatedCipher");
                }

                if (!sslInfo.ContainsKey(request.K()))
                {
                    return "";
                }

                return (String) DictionaryUtil.q(sslInfo, request.K());
            }
            else
            {
                return base.ApplyOption(request);
            }

            // Setters fall through here and return an empty string.
            return "";
        }

        protected internal bool IsDetached()
        {
            return ats == null;
        }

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
                    while (buffer.P() > 0)
                    {
                        // Queue packets whose decryption key is not available yet
                        if (!auf)
                        {
                            int headType = QuicPacket.J(buffer);
                            if (headType == 0xE0 && !atv.HD())
                            {
                                avc.Add(PacketUtil.R(data));
                                LogDebug("Queueing handshake packet (" + data.Length + "bytes) for later decryption");

                                break;
                            }
                            else if (headType == 0x40 && !atv.HJ())
                            {
                                avd.Add(PacketUtil.R(data));
                                LogDebug("Queueing app packet (" + data.Length + "bytes) for later decryption");

                                break;
                            }
                        }

                        QuicPacket packet = null;
                        try
                        {
                            // A parse failure is reported and ends processing of this datagram.
                            // Packets already handled from it remain applied.
                            packet = QuicPacket.w(buffer, atv);
                        }
                        catch (Exception ex)
                        {
                            HandleError(QuicException.V(ex), "Failed to parse the received packet: " + QuicException.L(ex));

                            break;
                        }

                        ProcessPacket(packet);
                    }
                }
            }
            catch (Exception ex)
            {
                h(ex);
            }
        }

        void DoAction(int action)
        {
            lock (((ConnectionBase) this).R)
            {
                StartTimeout();

                switch (action)
                {
                    case 0:
                    {
                        if (IsConnected())
                        {
                            return;
                        }

                        LogInfo("Start to connect to the remote server");

                        ResetState();

                        // The connect deadline defaults to 60000 ms. ConnectionTimeout (auy, in
                        // seconds) takes precedence, then GetTimeout(). For example, auy = 5 gives
                        // 5000 ms.
                        var deadline = SystemClock.L() + 60000;

                        if (auy > 0)
                        {
                            deadline = SystemClock.L() + auy * 1000;
                        }
                        else if (GetTimeout() > 0)
                        {
                            deadline = SystemClock.L() + GetTimeout() * 1000;
                        }

                        // State 1 must be set before SendCryptoData, which builds the first
                        // Initial based on auc.
                        auc = 1;
                        // The socket and the sender thread start only on the first connect. On
                        // later connects they are reused.
                        if (!((UdpSocketComponent) this).IsActive())
                        {
                            SetActive(true);

                            StartSenderThread();
                        }

                        SendCryptoData(null);

                        while (!IsConnected() && SystemClock.L() < deadline)
                        {
                            e();
                        }

                        // On timeout the connection stays in its handshake state. The next Connect
                        // calls ResetState again.
                        if (!IsConnected())
                        {
                            throw new QuicException(201, "Connection timeout");
                        }

                        LogInfo("Connected to the remote server successfully");

                        break;
                    }
                    case 2:
                    {
                        if (!IsConnected())
                        {
                            throw new QuicException(1006, "Action impossible while not connected.");
                        }

                        var stream = Y.O(ave);

                        if (stream == null)
                        {
                            throw new QuicException(202, "invalid stream id");
                        }

                        // The looping WriteStream is used unless the call came from
                        // SendStreamDataInternal or GetTimeout() is not positive. The other path
                        // writes once through WriteStreamDirect.
                        if (!avj && GetTimeout() > 0)
                        {
                            WriteStream(stream, avf, avg, avh, avi);
                        }
                        else
                        {
                            WriteStreamDirect(stream, avf, avg, avh, avi);
                        }
                    }
                        break;
                    case 4:
                    {
                        LogInfo("Close stream: " + ave + ", Error: " + avk);

                        var stream = Y.O(ave);

                        if (stream == null)
                        {
                            throw new QuicException(202, "invalid stream id");
                        }

                        if (stream.i())
                        {
                            // A stream for which i() is true is reset with the code, and the
                            // method waits until the stream leaves Y.
                            stream.i(avk);

                            ScheduleStream(stream);
                            while (Y.O(stream.S()) != null)
                            {
                                e();
                            }
                        }

                        Y.x(stream.S());
                    }
                        break;
                    case 1:
                    {
                        LogInfo("Start to disconnect from the remote server");

                        var closeInfo = new ConnectionCloseInfo(29, 0, "", 0);
                        Disconnect(true, closeInfo);

                        LogInfo("Disconnect from the remote server successfully");
                    }
                        break;
                }
            }
        }

        void WriteStream(QuicStream stream, byte[] data, int offset, int length, bool fin)
        {
            int sentLen = 0;

            while (true)
            {
                if (sentLen < length && !stream.a())
                {
                    try
                    {
                        ScheduleStream(stream);

                        stream.O(data, offset + sentLen, length - sentLen, fin);
                    }
                    catch (QuicException ex)
                    {
                        // Code 135 means the stream cannot take more data yet. The loop repeats
                        // e() until stream.L() is true, then counts what N() reports.
                        if (ex.M() != 135)
                        {
                            throw ex;
                        }

                        while (!stream.L())
                        {
                            e();
                        }
                    }

                    // sentLen grows by stream.N() after each attempt. The outer loop ends once
                    // everything is written, or a() is true, and awx() is false.
                    sentLen += stream.N();
                }
                else if (stream.awx())
                {
                    e();
                }
                else
                {
                    break;
                }
            }
        }

        void WriteStreamDirect(QuicStream stream, byte[] data, int offset, int length, bool fin)
        {
            ScheduleStream(stream);
            stream.O(data, offset, length, fin);
        }

        void Trace(String message)
        {
        }

        void Disconnect(bool localClose, ConnectionCloseInfo closeInfo)
        {
            try
            {
                StopSenderThread();

                if (localClose)
                {
                    SendPacket(BuildOneRttPacket(closeInfo));

                    auc = 5;
                }
                else if (IsConnected())
                {
                    // When the peer closes while this side is connected, the peer's code and
                    // reason are rethrown. The finally block still tears down the streams,
                    // deactivates the socket and reports the disconnect.
                    throw new QuicException((int) closeInfo.G, closeInfo.L());
                }
                else
                {
                    // Before the handshake completes, a peer close skips the wait and goes
                    // straight to the cleanup in finally.
                    return;
                }

                // The wait after sending CONNECTION_CLOSE is three times the value atz.N returns
                // for the peer parameter n. It is passed 0 before the peer's transport parameters
                // arrive.
                long delay = 3L * atz.N(GetPeerTransportParams() == null ? 0 : GetPeerTransportParams().n); // At least 3 times of pto

                // auz is in seconds and caps the wait. The default is 3, so any longer delay
                // becomes 3000 ms. A negative auz removes the cap.
                if (auz >= 0 && delay > auz * 1000)
                {
                    delay = auz * 1000;
                }

                var deadline = delay + SystemClock.L();

                while (SystemClock.L() < deadline)
                {
                    e();
                }
            }
            finally
            {
                try
                {
                    Y.g();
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

                // 7 is the final state after any disconnect path, whether local, remote or failed.
                auc = 7;

                OnDisconnected((int) closeInfo.G, PacketUtil.uY(closeInfo.B));
            }
        }

        void ProcessPacket(QuicPacket packet)
        {
            if (GetLogLevel() >= 2)
            {
                LogVerbose("<==" + packet);
            }

            if (packet is InitialPacket initialPacket)
            {
                if (packet.f() == 0)
                {
                    LogVerbose("Receive Initial packet without any frames, drop it");
                    return;
                }

                // After DiscardKeys(0) sets auj, Initial packets are dropped before their frames
                // are read.
                if (auj)
                {
                    LogVerbose("Receive Initial packet after the InitialKey has been discarded, drop it");
                    return;
                }

                atw.D(initialPacket.M());
            }
            else if (packet is RetryPacket retryPacket)
            {
                // Only the first RETRY, seen while auc is still 1, is acted on.
                if (auc != 1)
                {
                    HandleError(1002, "Ignore duplicated RETRY packet.");
                    return;
                }

                var token = retryPacket.O();
                var integrityTag = retryPacket.E();

                var pseudo = atw.y();
                var pb = atv.R(pseudo, token);

                // If the integrity tag fails, the packet is dropped and the connection continues
                // in state 1.
                if (!PacketUtil.BytesEqual(integrityTag, pb))
                {
                    Trace("Failed to verify RETRY INTEGRITY TAG. Abort the connection.");
                    return;
                }

                // Replacing atx on RETRY also restarts the avu, H and D counters used as packet
                // numbers.
                atx = new LossRecovery(this);

                atw.D(retryPacket.M());

                // aun becomes the token written into every later Initial by BuildInitialPacket.
                aun = retryPacket.K();

                // State 2 makes SendCryptoData rebuild the first Initial carrying the new token.
                auc = 2;
                SendCryptoData(null);

                return;
            }
            else if (packet is HandshakePacket)
            {
                if (m)
                {
                    LogVerbose("Receive Handshake packet after the HandshakeKey has been discarded, drop it");
                    return;
                }

                // Any accepted Handshake packet moves the state to 3, which SendCryptoData expects
                // for sending Handshake crypto.
                auc = 3;
            }
            else if (packet is VersionNegotiationPacket)
            {
                HandleError(0, "Version negotiate is not supported, drop the connect");

                throw new QuicException(1999, "Unsupported QUIC version");
            }

            foreach (QuicFrame frame in packet.P())
            {
                int frameType = frame.J();

                switch (frameType)
                {
                    case 0: // PADDING
                    case 1: // PING
                        continue;
                    case 2: // ACK
                    {
                        // An ACK in space 1 sets aug. CanSendData uses aug to allow sending before
                        // HANDSHAKE_DONE.
                        if (packet.Qp() == 1)
                        {
                            aug = true;
                        }

                        atx.U(packet.Qp(), (AckFrame) frame, SystemClock.L());

                        continue;
                    }
                    case 3: // ACK_ECN
                        HandleError(1999, "Receive unsupported frame: ACK_ECN");

                        continue;
                    case 4: // RESET_STREAM
                    {
                        ResetStreamFrame resetFrame = (ResetStreamFrame) frame;
                        QuicStream stream = Y.O(resetFrame.i);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a RESET_STREAM for an unknow stream: " + resetFrame.i);
                        }
                        else
                        {
                            stream.R(resetFrame);
                        }

                        continue;
                    }
                    case 5: // STOP_SENDING
                    {
                        StopSendingFrame stopFrame = (StopSendingFrame) frame;
                        // atx.b returns the sent packets tied to this stream. They are passed to
                        // ProcessAckFrames as acknowledged, which updates aua and the stream state
                        // for each one.
                        ObjectList sentPackets = atx.b(stopFrame.s);
                        QuicStream stream = Y.O(stopFrame.s);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a STOP_SENDING for an unknow stream: " + stopFrame.s);

                            continue;
                        }

                        ProcessAckFrames(sentPackets);

                        stream.b(stopFrame);

                        // Unscheduling on STOP_SENDING clears both auh and s, keeping them in
                        // step.
                        auh.Remove(stream.S());
                        for (var i = 0; i < s.Count; i++)
                        {
                            var pending = (QuicStream) s[i];

                            if (pending.S() == stream.S())
                            {
                                s.RemoveAt(i);

                                break;
                            }
                        }

                        continue;
                    }
                    case 6: // CRYPTO
                    {
                        CryptoFrame cryptoFrame = (CryptoFrame) frame;

                        if ((packet is InitialPacket) || (packet is HandshakePacket))
                        {
                            CryptoStreamBuffer cryptoBuffer = packet is InitialPacket ? ava : avb;
                            // A result of -1 means a duplicate and 1 means data arrived ahead of a
                            // gap. Both leave the TLS session untouched until contiguous bytes are
                            // available.
                            int result = cryptoBuffer.U(cryptoFrame.s, cryptoFrame.B);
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
                                byte[] cryptoData = cryptoBuffer.i();
                                atv.J(cryptoData);

                                // OnKeyAvailable(1) runs once all Initial crypto bytes have been
                                // read, that is, when ava.M() equals the length just returned.
                                // This replays the queued Handshake datagrams.
                                if (packet is InitialPacket && ava.M() == cryptoData.Length)
                                {
                                    OnKeyAvailable(1);
                                }

                                if (packet is HandshakePacket)
                                {
                                    // Crypto data from a Handshake packet applies the peer
                                    // transport parameters. Those parameters set auk, the flow
                                    // window and the stream limits.
                                    ApplyPeerTransportParams();
                                }
                            }
                        }

                        if (packet is ZeroRttPacket)
                        {
                            ReportError(1001, "Ignore CRYPTO frame in the 0RTT packet.");
                        }

                        continue;
                    }
                    case 7: // NEW_TOKEN
                    {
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
                        QuicStream stream = Y.O(streamFrame.t);

                        if (stream == null)
                        {
                            // This stream may be a closed, check the sequence number
                            if (Y.a(streamFrame.t))
                            {
                                LogVerbose("Recv STREAM frame for an old stream: " + streamFrame.t + ", ignore it");

                                continue;
                            }

                            LogVerbose("Open stream: " + streamFrame.t);

                            stream = Y.t(streamFrame.t);
                            if (stream == null)
                            {
                                LogVerbose("Cannot create the stream for '" + streamFrame.t + "'");

                                continue;
                            }
                        }

                        if (!(streamFrame.N() && streamFrame.L != 0))
                        {
                            OnStreamReset(streamFrame.t);
                        }

                        if (streamFrame.x.Length > 0)
                        {
                            byte[] received = stream.M(streamFrame);
                            if (received != null)
                            {
                                OnStreamData(streamFrame.t, received, 0, received.Length);
                            }

                            // The receive window is credited with the payload length after the
                            // data has been handed to OnStreamData.
                            stream.E().UpdateReceiveWindow(streamFrame.x.Length);
                        }

                        // The frame with the FIN bit, or the data that fills the last gap before it,
                        // closes and removes the stream when c() reports 3.
                        if (streamFrame.S() || streamFrame.x.Length > 0)
                        {
                            if (stream.c() == 3)
                            {
                                OnStreamClosed(streamFrame.t);

                                Y.x(streamFrame.t);
                            }
                        }

                        continue;
                    }
                    case 16: // MAX_DATA
                    {
                        MaxDataFrame maxDataFrame = (MaxDataFrame) frame;
                        aub.L(maxDataFrame.t);

                        continue;
                    }
                    case 17: // MAX_STREAM_DATA
                    {
                        MaxStreamDataFrame maxStreamDataFrame = (MaxStreamDataFrame) frame;
                        QuicStream stream = Y.O(maxStreamDataFrame.p);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a MAX_STREAM_DATA for an unknow stream: " + maxStreamDataFrame.p);

                            continue;
                        }

                        stream.E().L(maxStreamDataFrame.K);

                        continue;
                    }
                    case 18: // MAX_STREAMS
                    {
                        MaxStreamsFrame maxStreamsFrame = (MaxStreamsFrame) frame;

                        // MAX_STREAMS values that do not raise the current limit are ignored.
                        if (maxStreamsFrame.p > Y.c())
                        {
                            Y.R(maxStreamsFrame.p);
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

                        // Type 19 follows the same rule against Y.E() and updates the limit
                        // through Y.q.
                        if (maxStreamsFrame.p > Y.E())
                        {
                            Y.q(maxStreamsFrame.p);
                        }
                        else
                        {
                            LogVerbose("Received a MAX_STREAMS frame that does not increase the stream limit, ignore it");
                        }

                        continue;
                    }
                    case 20: // DATA_BLOCKED
                    {
                        // A MAX_DATA update is queued only when aub.R() is true.
                        if (aub.R())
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
                        QuicStream stream = Y.O(blockedFrame.x);

                        if (stream == null)
                        {
                            HandleError(1001, "Received a STREAM_DATA_BLOCKED for an unknow stream: " + blockedFrame.x);

                            continue;
                        }

                        // A per-stream MAX_STREAM_DATA update is queued only when that stream's
                        // window reports it needs one.
                        if (stream.E().R())
                        {
                            SendFlowControlUpdate(true, blockedFrame.x);
                        }
                        else
                        {
                            LogVerbose("Received a STREAM_DATA_BLOCKED frame for stream: " + blockedFrame.x + ", but the receive window is large enough, ignore it");
                        }

                        continue;
                    }
                    case 22: // STREAMS_BLOCKED
                    case 23:
                        ReportError(1999, "Received STREAMS_BLOCKED frame");

                        continue;
                    case 24: // NEW_CONNECTION_ID
                    {
                        NewConnectionIdFrame newIdFrame = (NewConnectionIdFrame) frame;
                        atw.D(newIdFrame.s, newIdFrame.G);

                        continue;
                    }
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
                        ConnectionCloseInfo closeFrame = (ConnectionCloseInfo) frame;
                        // Disconnect(false, ...) throws while connected, so frames after a
                        // CONNECTION_CLOSE are not processed.
                        Disconnect(false, closeFrame);

                        continue;
                    }
                    case 30: // HANDSHAKE_DONE
                        if (IsDetached())
                        {
                            // Only a connection without a router accepts HANDSHAKE_DONE. It then
                            // finishes the handshake, enters state 4 and ends the connect wait in
                            // DoAction.
                            MarkHandshakeFinished();

                            auc = 4;

                            OnConnectionClosed(0, "OK");
                        }
                        else
                        {
                            ReportError(1001, "Ignore HANDSHAKE_DONE frame sent by the client.");
                        }

                        continue;
                    default:
                        continue;
                }
            }

            // aty.x records the packet only after all of its frames have been handled.
            aty.x(packet);

            // Every processed packet restarts the idle period. It also sets aul, which lets the
            // next qualifying send in SendPacket restart it once more.
            if (auk > 0)
            {
                aum = SystemClock.L();
                aul = aum;
            }
        }

        public void HandleError(int code, String message)
        {
            ReportError(code, message);

            LogInfo("ERROR: " + message);
        }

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

        public bool ShouldLogCongestion()
        {
            return LogLevel >= 3 && n;
        }

        public bool ShouldLogFlowControl()
        {
            return LogLevel >= 3 && aut;
        }

        public bool ShouldLogRtt()
        {
            return LogLevel >= 3 && auu;
        }

        public bool ShouldLogLossDetection()
        {
            return LogLevel >= 3 && auv;
        }

        public bool ShouldLogReceivedPackets()
        {
            return LogLevel >= 3 && auw;
        }

        void StartSenderThread()
        {
            aud = new System.Threading.Thread(new System.Threading.ThreadStart(RunSender));
            aud.IsBackground = base.H;
            aud.Name = "QUIC-Sender-Thread";
            aud.Start();
        }

        void StopSenderThread()
        {
            // Setting auc to 0 ends RunSender's loop. The method then repeats e() under the lock
            // until RunSender clears aud on exit.
            auc = 0;

            lock (((ConnectionBase) this).R)
            {
                while (aud != null)
                {
                    e();
                }
            }
        }

        void RunSender()
        {
            // The sender runs until StopSenderThread sets auc to 0.
            while (auc != 0)
            {
                lock (((ConnectionBase) this).R)
                {
                    QueueBlockedFrames();
                    QueueAckFrames();
                    CheckLossTimer();

                    var sent = false;

                    // aue is a one-shot probe request from RequestProbe. The values 1, 2 and 3
                    // force a send in space 0, 1 or 2. Any other value runs the normal pass.
                    switch (aue)
                    {
                        case 0:
                            // Because of the short-circuit ||, at most one space sends per pass,
                            // in the order Initial, Handshake, then application data.
                            sent = SendForSpace(0, false);
                            sent = sent || SendForSpace(1, false);

                            if (auf)
                            {
                                sent = sent || SendForSpace(2, false);
                            }
                            else
                            {
                                // Before the handshake finishes, no stream data is collected, but
                                // a queued 1-RTT ACK can still go out on its own.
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

                    // Resetting aue here means a probe request is served by exactly one pass.
                    aue = 0;

                    // Keep-alive applies only when nothing else was sent in this pass, an idle
                    // timeout is negotiated and KeepAlive is on. For example, with auk = 30000 a
                    // forced app-space send starts once fewer than 1000 ms remain before aum +
                    // 30000.
                    if (!sent && auk > 0 && aum > 0 && aus)
                    {
                        var remaining = auk + aum - SystemClock.L();
                        if (remaining > 0 && remaining < 1000)
                        {
                            sent = SendForSpace(2, true);
                        }
                    }

                    if (!sent)
                    {
                        int wait = GetSenderWaitTime();
                        if (wait > 0)
                        {
                            // Waiting on the shared lock object lets DoAction and the receive path
                            // run between sender passes.
                            DictionaryUtil.c(((ConnectionBase) this).R, wait);
                        }
                    }
                }
            }

            LogDebug("Sender thread exited.");
            // Clearing aud is what releases StopSenderThread.
            aud = null;
        }

        int GetSenderWaitTime()
        {
            if (!auf)
            {
                // Returning 0 before the handshake finishes keeps the handshake sender polling
                // without waiting.
                return 0;
            }

            // A value of 0 from aty.M() means no reference time yet, so the full 20 ms is used.
            long last = aty.M();
            if (last == 0)
            {
                return 20;
            }

            // The sender waits at most 20 ms, and less when the time since aty.M() is shorter.
            // Before the handshake finishes the wait is 0, so the loop runs again at once.
            return (int) System.Math.Min(20, SystemClock.L() - last);
        }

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

            // SendForSpace reports true when something was sent or when a forced PING went out. A
            // false result lets the sender thread wait.
            if (delayResume)
            {
                pending = true;
            }
            else if (force)
            {
                // A forced send that found nothing to send still puts a PING in that space.
                SendPing(space);

                pending = true;
            }

            return pending;
        }

        bool SendPendingAck()
        {
            AckFrame ackFrame = null;

            // Only the most recently queued ACK frame is taken. Other queued frames stay in aui.
            for (int i = aui.Count - 1; i >= 0; i--)
            {
                QuicFrame frame = (QuicFrame) aui[i];

                if (frame is AckFrame)
                {
                    ackFrame = (AckFrame) frame;

                    aui.RemoveAt(i);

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

        bool SendHandshakeSpace(int space, bool force)
        {
            // A packet already waiting in e for this space is sent before any PTO resend is built.
            var index = FindPacketIndex(e, space);

            if (index < 0)
            {
                if (!force)
                {
                    return false;
                }

                // With nothing queued, a forced send resends a packet from atx.P(space) under a
                // new packet number. If atx.P returns null, there is nothing to resend.
                var info = atx.P(space);
                if (info == null)
                {
                    return false;
                }

                // The new packet is appended at index e.Count, so the lookup below picks it up.
                index = e.Count;

                var frames = info.O().P();
                // Only the last ACK frame is removed from the old frames, so the resent packet
                // does not repeat that ACK.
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
                    resend = BuildInitialPacket(frames);
                }
                else
                {
                    resend = BuildHandshakePacket(frames);
                }

                if (ShouldLogLossDetection())
                {
                    LogDebug("PTO timeout during handshake, resent an unacked packet: " + info.O());
                }

                e.Add(resend);
            }

            var packet = (QuicPacket) e[index];
            e.RemoveAt(index);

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

        OneRttPacket CollectAppPacket()
        {
            // Each 1-RTT packet carries at most 1200 bytes of frames, and less when the window
            // from aua.y() is smaller.
            var availableCwnd = 1200;

            int mtu = 0;
            ObjectList frames = new ObjectList();

            var congestWindow = aua.y();
            var congested = false;
            if (congestWindow <= 0)
            {
                // When the window is 0 or negative, only one ACK frame may go out, so
                // acknowledgements still flow while data is held back.
                congested = true;
            }
            else if (congestWindow < availableCwnd)
            {
                availableCwnd = (int) congestWindow;
            }

            // The loop walks backwards so that RemoveAt(i) does not shift entries it has not
            // visited yet. As a result, frames queued most recently go first.
            for (var i = aui.Count - 1; i >= 0; i--)
            {
                QuicFrame frame = (QuicFrame) aui[i];
                if (congested && !(frame is AckFrame))
                {
                    continue;
                }

                var size = frame.t();
                // The first frame that does not fit ends the loop. Older frames stay queued for a
                // later packet.
                if ((mtu + size) > availableCwnd)
                {
                    break;
                }

                frames.Add(frame);
                mtu += size;

                aui.RemoveAt(i);
                if (congested)
                {
                    break;
                }
            }

            // Stream data is added only when aub.Qm() allows more bytes, the window is open and
            // streams are scheduled.
            if (aub.Qm() > 0 && !congested && s.Count > 0)
            {
                // 128 bytes stay reserved, so no new stream frame starts once less than 128 bytes
                // of room remain. For example, with 1200 available and 1100 used, the loop stops.
                var overhead = 128;
                while ((overhead + mtu) <= availableCwnd)
                {
                    // The first stream that has send data
                    int index = 0;
                    var stream = (QuicStream) s[index];
                    if (stream.E().Qm() == 0)
                    {
                        while (++index < s.Count)
                        {
                            stream = (QuicStream) s[index];
                            if (stream.E().Qm() == 0)
                            {
                                continue;
                            }

                            break;
                        }
                    }

                    if (index >= s.Count)
                    {
                        break;
                    }

                    // The chosen stream leaves the queue. It is appended at the back only if it
                    // still has work, which rotates the streams.
                    s.RemoveAt(index);

                    var limit = availableCwnd - mtu;
                    var streamFrame = stream.a(limit);

                    if (streamFrame != null)
                    {
                        frames.Add(streamFrame);
                        mtu += streamFrame.t();
                    }
                    else if (stream.a())
                    {
                        // A stream with no data frame left but a true a() gets its closing frames
                        // sent and is then reported closed and removed.
                        var closingFrames = stream.D();

                        for (var i = 0; i < closingFrames.Count; i++)
                        {
                            var f = (QuicFrame) closingFrames[i];

                            frames.Add(f);
                            mtu += f.t();
                        }

                        OnStreamClosed(stream.S());
                        Y.x(stream.S());
                    }

                    // A stream stays scheduled while a() is false and M() is true, or while a() is
                    // true and it just produced a frame. Otherwise its auh entry is dropped so
                    // that ScheduleStream can add it again later.
                    if ((!stream.a() && stream.M()) || (stream.a() && streamFrame != null))
                    {
                        s.Add(stream);
                    }
                    else
                    {
                        auh.Remove(stream.S());
                    }

                    if (s.Count <= 0)
                    {
                        break;
                    }
                }
            }

            if (frames.Count == 0)
            {
                return null;
            }

            return BuildOneRttPacket(frames);
        }

        void SendPing(int space)
        {
            ObjectList frames = new ObjectList();

            frames.Add(new PingFrame());

            QuicPacket packet = null;

            switch (space)
            {
                case 0:
                    // A 1-byte PING plus 1199 bytes of padding gives the Initial probe the same
                    // 1200-byte frame total used for every other Initial built here.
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

        void QueueBlockedFrames()
        {
            if (aub.b())
            {
                QueuePendingFrame(new DataBlockedFrame(aub.M()));
            }

            for (var i = 0; i < s.Count; i++)
            {
                var stream = (QuicStream) s[i];
                if (stream.E().b())
                {
                    var frame = new StreamDataBlockedFrame(stream.S(), stream.E().M());
                    QueuePendingFrame(frame);
                }
            }
        }

        void QueueAckFrames()
        {
            if (!auf)
            {
                // Before the handshake finishes, Initial and Handshake ACKs become standalone
                // packets in e. An app-space ACK is always queued as a frame instead.
                var first = aty.O(0, true);
                if (first != null)
                {
                    // aty.O is called with true here, as in SendCryptoData and BuildOneRttPacket.
                    e.Add(BuildInitialAckPacket((QuicFrame) first));
                }

                var second = aty.O(1, true);
                if (second != null)
                {
                    e.Add(BuildHandshakeAckPacket(second));
                }
            }

            var appPendingFrame = aty.O(2, true);
            if (appPendingFrame != null)
            {
                QueuePendingFrame(appPendingFrame);
            }
        }

        void CheckLossTimer()
        {
            // atx.J is a time in clock milliseconds. A value of 0 or less means no loss timer is
            // set.
            if (atx.J > 0 && SystemClock.L() > atx.J)
            {
                atx.b();
            }
        }

        public void SendCryptoData(byte[] data)
        {
            QuicPacket packet = null;

            switch (auc)
            {
                case 1:
                case 2:
                {
                    var frames = new ObjectList();

                    this.q.I = atw.D();
                    LogVerbose("Transport Parameter: " + this.q);

                    var pb = atv.L(this.q);

                    var cryptoFrame = new CryptoFrame(0, pb);

                    frames.Add(cryptoFrame);

                    var ackFrame = aty.O(0, true);
                    if (ackFrame != null)
                    {
                        frames.Add(ackFrame);
                    }

                    // Padding brings the frames to 1200 bytes in total. For example, a 300-byte
                    // crypto payload plus a 20-byte ACK gives 1200 - 300 - 20 = 880 padding bytes.
                    // This branch runs for state 1 and state 2, so a RETRY causes the Initial to
                    // be rebuilt with the new token.
                    frames.Add(new PaddingFrame(1200 - pb.Length - (ackFrame == null ? 0 : ackFrame.t())));

                    var initialPacket = BuildInitialPacket(frames);

                    atv.D(initialPacket.b());
                    e.Add(initialPacket);
                }
                    break;
                case 3:
                {
                    var frames = new ObjectList();

                    var cryptoFrame = new CryptoFrame(0, data);

                    frames.Add(cryptoFrame);

                    var ackFrame = aty.O(1, true);
                    if (ackFrame != null)
                    {
                        frames.Add(ackFrame);
                    }

                    // The Handshake packet is padded to 1200 bytes like the Initial. This uses
                    // data.Length, so data must not be null when auc is 3.
                    frames.Add(new PaddingFrame(1200 - data.Length - (ackFrame == null ? 0 : ackFrame.t())));

                    var handshakePacket = BuildHandshakePacket(frames);
                    e.Add(handshakePacket);

                    if (IsDetached())
                    {
                        // Without a router, the Initial key is dropped once the Handshake crypto
                        // is queued.
                        DiscardKeys(0);
                    }
                }
                    break;
                case 4:
                {
                    var appPacket = new OneRttPacket();
                    {
                        appPacket.g(atw.V());
                        appPacket.w(atx.D++);

                        appPacket.g(atw.V());
                    }
                    packet = appPacket;
                    SendPacket(packet);
                }
                    break;
            }
        }

        void SendPacket(QuicPacket packet)
        {
            try
            {
                // G is one 1500-byte buffer shared by every send. It is reset and refilled for
                // each packet.
                G.As();
                packet.o(G, atv);

                // atx.N records the packet before it reaches the wire or the router.
                atx.N(packet);

                if (GetLogLevel() >= 2)
                {
                    LogVerbose("==>" + packet);
                }

                if (ats != null)
                {
                    byte[] encoded = G.g();

                    ats.HandlePacket(encoded, GetRemoteHostName(), GetLocalPort());
                }
                else
                {
                    // Send data directly
                    while (true)
                    {
                        try
                        {
                            // After a send fails with 135, K stays false until OnReadyToSend sets
                            // it. Only then is the same buffer sent again.
                            while (!K)
                            {
                                e();
                            }

                            SendBytes(((IBufferView) G).U(), 0, G.w());

                            break;
                        }
                        catch (QuicException ex)
                        {
                            if (ex.M() != 135)
                            {
                                throw ex;
                            }

                            K = false;
                        }
                    }
                }

                // Only the first send for which packet.O() is true after a receive restarts the
                // idle clock. Setting aul to 0 stops later sends from pushing it further.
                if (aul > 0 && packet.O())
                {
                    aum = SystemClock.L();
                    aul = 0;
                }
            }
            catch (Exception)
            {
                // Any failure while encoding or sending is reported with code 508 and not
                // rethrown, so the sender thread keeps running.
                ReportError(508, "Failed to send packet.");
            }
        }

        /// <summary>
        /// Returns -1 for a null or empty list, or when no packet of that space is present. A space
        /// outside 0–2 matches the first packet.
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

        InitialPacket BuildInitialAckPacket(QuicFrame ackFrame)
        {
            ObjectList frames = new ObjectList();
            frames.Add(ackFrame);

            // A standalone Initial ACK is padded to the same 1200-byte total. For example, a
            // 25-byte ACK gets 1175 padding bytes.
            frames.Add(new PaddingFrame(1200 - ackFrame.t()));

            var packet = BuildInitialPacket(frames);
            return packet;
        }

        InitialPacket BuildInitialPacket(ObjectList frames)
        {
            InitialPacket packet = new InitialPacket();
            {
                packet.w(att);

                packet.D(atw.D());
                packet.J(atw.V());

                ((QuicPacket) packet).w(atx.avu++);

                packet.i(aun);
            }

            for (var i = 0; i < frames.Count; i++)
            {
                var f = (QuicFrame) frames[i];

                ((QuicPacket) packet).D(f);
            }

            return packet;
        }

        HandshakePacket BuildHandshakeAckPacket(QuicFrame ackFrame)
        {
            ObjectList frames = new ObjectList();
            frames.Add(ackFrame);

            var packet = BuildHandshakePacket(frames);
            return packet;
        }

        HandshakePacket BuildHandshakePacket(ObjectList frames)
        {
            HandshakePacket packet = new HandshakePacket();
            {
                packet.w(att);

                packet.D(atw.D());
                packet.J(atw.V());

                ((QuicPacket) packet).w(atx.H++);

                packet.D(atw.D());
                packet.J(atw.V());
            }

            for (var i = 0; i < frames.Count; i++)
            {
                var f = (QuicFrame) frames[i];

                ((QuicPacket) packet).D(f);
            }

            return packet;
        }

        OneRttPacket BuildOneRttPacket(QuicFrame frame)
        {
            ObjectList frames = new ObjectList();
            frames.Add(frame);

            var packet = BuildOneRttPacket(frames);
            return packet;
        }

        OneRttPacket BuildOneRttPacket(ObjectList frames)
        {
            // Any pending app-space ACK is added to every 1-RTT packet built here, including
            // CONNECTION_CLOSE and PINGs.
            var ackFrame = aty.O(2, true);
            if (ackFrame != null)
            {
                frames.Add(ackFrame);
            }

            OneRttPacket packet = new OneRttPacket();
            {
                packet.g(atw.V());
                packet.w(atx.D++);
                packet.g(atw.V());
            }

            for (var i = 0; i < frames.Count; i++)
            {
                packet.D((QuicFrame) frames[i]);
            }

            return packet;
        }

        public bool CanSendData()
        {
            if (IsDetached())
            {
                // Without a router, data may be sent only after the handshake finishes or after a
                // Handshake-space ACK arrives. Under a router it is always allowed.
                return auf || aug;
            }

            return true;
        }

        public bool IsHandshakeFinished()
        {
            return auf;
        }

        public bool IsSendEnabledFlag()
        {
            return K;
        }

        public TlsSession GetTlsHandler()
        {
            return atv;
        }

        public CongestionController GetCongestionController()
        {
            return atz;
        }

        public FlowControlledConnection GetFlowController()
        {
            return aub;
        }

        public TransportParameters GetPeerTransportParams()
        {
            return g;
        }

        public long GetAvailableSendBytes()
        {
            if (!IsSendEnabledFlag())
            {
                return 0;
            }

            // The sendable amount is the smaller of the send window and aub.Qm(), or 0 while
            // sending is held back after code 135.
            return System.Math.Min(aua.y(), aub.Qm());
        }

        public void MarkBytesAcked(SentPacketInfo sentPacket)
        {
            aua.L(sentPacket.w);
        }

        public void ProcessAckFrames(ObjectList sentPackets)
        {
            aua.K(sentPackets);

            for (var i = 0; i < sentPackets.Count; i++)
            {
                var sentPacket = (SentPacketInfo) sentPackets[i];
                var packet = sentPacket.O();
                if (packet is OneRttPacket)
                {
                    var frames = packet.P();

                    for (var j = 0; j < frames.Count; j++)
                    {
                        var frame = (QuicFrame) frames[j];
                        if (frame is StreamFrame)
                        {
                            var streamFrame = (StreamFrame) frame;

                            // Stream may be closed already.
                            var stream = Y.O(streamFrame.t);

                            if (stream != null)
                            {
                                stream.q(streamFrame);
                            }
                            else
                            {
                                LogVerbose("Discard Ack Frames: " + streamFrame);
                            }
                        }
                        else if (frame is AckFrame)
                        {
                            aty.K(packet.Qp(), (AckFrame) frame);
                        }
                    }
                }
            }
        }

        public void ProcessLostPackets(ObjectList lostPackets)
        {
            aua.y(lostPackets);

            for (var i = 0; i < lostPackets.Count; i++)
            {
                var sentPacket = (SentPacketInfo) lostPackets[i];
                var packet = sentPacket.O();
                var oldNumber = packet.L();

                if (packet is InitialPacket)
                {
                    // A lost Initial is resent whole under a new packet number from avu.
                    packet.w(atx.avu++);

                    e.Add(packet);

                    LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + packet.L() + ")");
                }
                else if (packet is HandshakePacket)
                {
                    // A lost Handshake packet is resent whole under a new number from H.
                    packet.w(atx.H++);

                    e.Add(packet);

                    LogVerbose("Retransmit packet: OldPkNum(" + oldNumber + "), NewPkNum(" + packet.L() + ")");
                }
                else if (packet is OneRttPacket)
                {
                    var frames = packet.P();

                    for (var j = 0; j < frames.Count; j++)
                    {
                        var frame = (QuicFrame) frames[j];
                        // Stream frames from a lost 1-RTT packet go back to their stream for
                        // resending. Other frames are queued in aui to ride in a later packet.
                        if (frame is StreamFrame)
                        {
                            var streamFrame = (StreamFrame) frame;
                            var stream = Y.O(streamFrame.t);

                            // The stream may be closed already: nothing of it is left to resend.
                            if (stream == null)
                            {
                                continue;
                            }

                            stream.D(streamFrame);

                            ScheduleStream(stream);
                        }
                        else
                        {
                            aui.Add(frame);
                        }
                    }
                }
                else
                {
                    HandleError(-1, "Unhandled loss packet for: " + packet.c());
                }
            }
        }

        public void RequestProbe(int space, bool force)
        {
            lock (((ConnectionBase) this).R)
            {
                // An app-space probe is accepted only when forced. Spaces 0 and 1 may be probed
                // either way.
                if (!force && space == 2)
                {
                    HandleError(-1, "Error: Required to sending APP ack eliciting packet when it's not PTO timeout");

                    return;
                }

                switch (space)
                {
                    case 0:
                        aue = 1;
                        break;
                    case 1:
                        aue = 2;
                        break;
                    case 2:
                        aue = 3;
                        break;
                }
            }
        }

        public void OnIdle()
        {
        }

        public void DiscardKeys(int space)
        {
            // The packets in flight for the discarded space go to aua.D so that it can account for
            // them.
            var info = atx.S(space);

            aua.D(info);

            // Remove from packetList and waiting queue.
            for (var i = e.Count - 1; i >= 0; i--)
            {
                // Packets still waiting in e for that space are dropped with the keys.
                var packet = (QuicPacket) e[i];
                if (packet.Qp() == space)
                {
                    e.RemoveAt(i);
                }
            }

            if (space == 0)
            {
                // auj stops later Initial packets from being processed. m does the same for
                // Handshake packets.
                auj = true;
                LogVerbose("Discard Initial Key");
            }
            else if (space == 1)
            {
                m = true;
                LogVerbose("Discard Handshake Key");
            }
        }

        public bool IsZeroRttRejected()
        {
            return false;
        }

        public void SendFlowControlUpdate(bool forStream, long streamId)
        {
            if (!forStream)
            {
                QueuePendingFrame(new MaxDataFrame(aub.CurrentWindow()));
            }
            else
            {
                var stream = Y.O(streamId);
                QueuePendingFrame(new MaxStreamDataFrame(streamId, stream.E().CurrentWindow()));
            }
        }

        public void ApplyPeerTransportParams()
        {
            g = atv.HH();

            LogVerbose("Transport Parameter (Peer): " + g);

            aub.L(g.L);

            // The idle timeout is the smaller of the peer's and the local value. If either side is
            // 0, auk becomes 0, and CheckIdleTimeout and the keep-alive in RunSender stay off. For
            // example, peer 30000 and local 10000 give 10000.
            if (g.x != 0 || this.q.x != 0)
            {
                auk = g.x < this.q.x ? g.x : this.q.x;
            }
            else
            {
                auk = 0;
            }

            // Local limits are applied to Y first, then the peer's.
            Y.b(this.q.avl);
            Y.K(this.q.p);

            Y.R(g.avl);
            Y.q(g.p);
        }

        public void FinishHandshake()
        {
            // App-level packets held back by ReceivePacket are replayed here. Only under a router
            // is the handshake also marked finished here. Otherwise HANDSHAKE_DONE does it.
            OnKeyAvailable(2);

            if (!IsDetached())
            {
                MarkHandshakeFinished();
            }
        }

        public void MarkHandshakeFinished()
        {
            // auf is set before the Handshake key is discarded. From then on RunSender sends app
            // data and the receive path stops queueing undecryptable packets.
            auf = true;

            ava.w();
            avb.w();

            DiscardKeys(1);
        }

        public void QueuePendingFrame(QuicFrame frame)
        {
            aui.Add(frame);
        }

        public void OnKeyAvailable(int level)
        {
            if (level == 1)
            {
                LogDebug("Handshake key is available");

                if (avc.Count > 0)
                {
                    LogDebug("Pending Handshake packets count: " + avc.Count + ", try to decrypt them");

                    // Each stored datagram goes back through ReceivePacket. A failure in one is
                    // reported and does not stop the others. The list is cleared only after all
                    // have been tried.
                    for (var i = 0; i < avc.Count; i++)
                    {
                        try
                        {
                            ReceivePacket((byte[]) avc[i], GetRemoteAddressText(), GetRemotePort());

                            ((ConnectionBase) this).S();
                        }
                        catch (Exception ex)
                        {
                            HandleError(QuicException.V(ex), "Failed to parse the queued handshake packet: " + QuicException.L(ex));
                        }
                    }

                    avc.Clear();
                }
            }
            else if (level == 2)
            {
                LogDebug("App key is available");

                if (avd.Count > 0)
                {
                    LogDebug("Pending App packets count: " + avd.Count + ", try to decrypt them");

                    for (var i = 0; i < avd.Count; i++)
                    {
                        try
                        {
                            ReceivePacket((byte[]) avd[i], GetRemoteAddressText(), GetRemotePort());

                            ((ConnectionBase) this).S();
                        }
                        catch (Exception ex)
                        {
                            HandleError(QuicException.V(ex), "Failed to parse the queued App packet: " + QuicException.L(ex));
                        }
                    }

                    avd.Clear();
                }
            }
        }

        void ScheduleStream(QuicStream stream)
        {
            // auh keeps s free of duplicates. A stream id is added to s only when it is absent
            // from auh.
            if (DictionaryUtil.q(auh, stream.S()) == null)
            {
                DictionaryUtil.M(auh, stream.S(), stream.S());

                s.Add(stream);
            }
        }

        void ResetState()
        {
            // The TLS session object is kept across resets and reset with HT(). Every other part
            // of the protocol state is rebuilt.
            if (atv == null)
            {
                atv = new TlsSession(this);
            }
            else
            {
                atv.HT();
            }

            g = null;

            atw = new CryptoKeys();
            Y = new StreamManager(this);
            atx = new LossRecovery(this);
            aty = new PendingFrameQueue(this);
            atz = new CongestionController();
            aua = new PacingController(this);
            // The connection window starts at auo and can grow up to aup. The defaults are 524288
            // and 15728640 bytes.
            aub = new FlowControlledConnection(this, auo, aup);

            aue = 0;

            auf = false;
            aug = false;
            auh = new System.Collections.Hashtable();
            s = new ObjectList();
            aui = new ObjectList();
            e = new ObjectList();

            auj = false;
            m = false;

            auk = -1;
            aul = -1;
            aum = -1;

            // aun returns to ConnectionBase.ak, dropping any token received in a RETRY.
            aun = ConnectionBase.ak;

            ava.w();
            avb.w();
            avc.Clear();
            avd.Clear();
        }

        public virtual void OnConnectionClosed(int code, String message)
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

        public override void ReportError(int code, String message)
        {
            // nothing
        }

        public override void OnReadyToSend()
        {
            K = true;
        }

        public virtual void OnLog(int level, String message, String levelName)
        {
            // nothing
        }

        public virtual void OnStreamAborted(long streamId)
        {
            // nothing
        }

        public virtual void OnStreamReset(long streamId)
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

        public virtual void OnHandshakeMessage(byte[] data, String first, String second, String third, bool[] result)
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
