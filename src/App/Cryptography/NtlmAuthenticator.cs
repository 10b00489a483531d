/*
 * Produces and checks NTLM tokens for the client or server side of an authentication exchange, and
 * unwraps the messages that follow once it succeeds. GetAuthenticationToken hands the work to the
 * platform's SSPI through CryptoApi when that is available and chosen. Otherwise it builds the
 * negotiate message on the first call and, on the second call, parses the server's challenge into
 * an authenticate message. Building the authenticate message stores the negotiated flags and the
 * per-direction signing and sealing keys in fields. ProcessMessage later reads those fields to
 * decrypt and verify each incoming message. LogToken decodes NTLM, SPNEGO and Kerberos tokens into
 * a readable trace, which GetLog returns.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;

namespace App.Cryptography
{
    /// <summary>
    /// Each instance holds one handshake's state. Credentials, flags and keys written while tokens
    /// are built stay in fields and are read by ProcessMessage, so the same instance has to carry
    /// the exchange from the first token to the last message.
    /// </summary>
    internal sealed class NtlmAuthenticator : NtlmProviderBase
    {
        /// <summary>
        /// Milliseconds between the Unix epoch and the epoch of Windows file times. CreateBlob adds
        /// this value to the current time and the timestamp logging in LogToken subtracts it again.
        /// </summary>
        private const long MillisecondsFrom1601To1970 = 11644473600000L;
        /// <summary>
        /// File-time ticks are 100 ns long, so one millisecond holds 10000 of them.
        /// </summary>
        private const long TicksPerMillisecond = 10000L;

        /// <summary>
        /// Set to the flags this side offers in CreateNegotiateMessage, then replaced by the
        /// server's challenge flags in CreateAuthenticateMessage. Every later key derivation and
        /// the signature check in ProcessMessage read the replaced value.
        /// </summary>
        private int _negotiationFlags = 0;
        /// <summary>
        /// Selects which decryptor and which signing key ProcessMessage uses. On the managed path
        /// it also stops token generation after logging.
        /// </summary>
        private bool _server = false;
        /// <summary>
        /// Both decryptors are created once and then kept, so the RC4 keystream continues from one
        /// message to the next. Rebuilding either one would restart the stream and break decryption
        /// of every later message.
        /// </summary>
        private ICryptoTransform _serverDecryptor = null;
        private ICryptoTransform _clientDecryptor = null;
        /// <summary>
        /// All four keys are written only by CreateAuthenticateMessage. Signing keys stay null
        /// unless flag 0x80000 was negotiated, and that null selects the CRC32 checksum path in
        /// ProcessMessage.
        /// </summary>
        private byte[] _clientSigningKey = null;
        private byte[] _clientSealingKey = null;
        private byte[] _serverSigningKey = null;
        private byte[] _serverSealingKey = null;
        /// <summary>
        /// Starts as ASCII. It switches to UTF-16 when the challenge sets flag 1, and that choice
        /// then applies to the domain, user and workstation strings in the authenticate message.
        /// </summary>
        private string _stringsCharset = "ASCII";
        /// <summary>
        /// The credentials are cached by GetAuthenticationToken so that GetNtHash, GetLmHash and
        /// the NTLMv2 hash can read them later, during the second leg.
        /// </summary>
        private string _user = "";
        private string _domain = "";
        private string _password = "";
        /// <summary>
        /// Filled from the local host name only once, on the first negotiate message of a client
        /// instance.
        /// </summary>
        private string _workstation = "";
        private string _host = "";
        private bool _useSspi = false;
        /// <summary>
        /// Only the system SSPI branch receives this. The managed branch adds channel binding only
        /// when a certificate was set through SetChannelBindings.
        /// </summary>
        private bool _extProtection = false;
        /// <summary>
        /// When true, the NTLMv1 path without flag 0x80000 sends the NT response as the LM response
        /// as well, instead of computing an LM hash response.
        /// </summary>
        private bool _reuseNtResponse = true;
        /// <summary>
        /// Counts the messages processed on the managed path. Its value is placed into the expected
        /// signature, so messages must be processed in the order they were sent.
        /// </summary>
        private int _receivedSequenceNumber = 0;
        /// <summary>
        /// The credentials handle and the security context are passed by reference to CryptoApi and
        /// never inspected here, apart from being logged and tested for null.
        /// </summary>
        private object _credentials = null;
        private object _securityContext = null;
        private int _flags = 0;
        private bool _useNtlmV2 = false;
        private bool _sessionKeyRequested = false;
        private Certificate _serverCertificate = null;
        private CharBuffer _log = new CharBuffer();

        /// <summary>
        /// The server flag, the SSPI preference and the extended-protection setting are fixed at
        /// construction and decide which branches later calls take.
        /// </summary>
        public NtlmAuthenticator(bool server, bool useSspi, bool extProtection)
        {
            _server = server;
            _useSspi = useSspi;
            _extProtection = extProtection;
        }

        public string GetLog()
        {
            return _log.GetText();
        }

        public void SetReuseNtResponse(bool reuseNtResponse)
        {
            _reuseNtResponse = reuseNtResponse;
        }

        public void SetChannelBindings(Certificate certificate)
        {
            _serverCertificate = certificate;
        }

        /// <summary>
        /// The finalizer runs the same release path as an explicit call. ReleaseCredentials then
        /// suppresses finalization, so an explicit call keeps this from running a second time.
        /// </summary>
        ~NtlmAuthenticator()
        {
            ReleaseCredentials();
        }

        public void ReleaseCredentials()
        {
            // CryptoApi.c is called only on a platform that can use system SSPI and only while at
            // least one handle is still held.
            if (CanUseSystemSspi() && (_credentials != null || _securityContext != null))
            {
                CryptoApi.c(ref _credentials, ref _securityContext);
            }

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// System SSPI is used only on Windows NT, and never when running under Mono.
        /// </summary>
        private bool CanUseSystemSspi()
        {
            return !ConnectionBase.IsMono() && ConnectionBase.IsWindowsNT();
        }

        /// <summary>
        /// Returns true when the base64-decoded token contains the _kerberosOid byte sequence
        /// anywhere past its first byte. A match at index 0 does not count, and an empty or blank
        /// string returns false without decoding.
        /// </summary>
        public static bool IsKerberosToken(string protocol)
        {
            if (PacketUtil.HasNoText(protocol))
            {
                return false;
            }

            return ByteBuffer.IndexOf(PacketUtil.DecodeBase64(protocol), _kerberosOid) > 0;
        }

        public static bool IsAuthenticateToken(string gssToken)
        {
            if (PacketUtil.HasNoText(gssToken))
            {
                return false;
            }

            // The prefix test is ordinal and case-sensitive. For example, "NTLM TlRM..." is
            // reduced to "TlRM..." before decoding, while "ntlm TlRM..." is decoded as it stands.
            if (gssToken.StartsWith("NTLM ", System.StringComparison.Ordinal))
            {
                gssToken = PacketUtil.Tail(gssToken, 5);
            }

            // The marker is the NTLM signature and its terminating zero, followed by the 32-bit
            // little-endian message type 3. Only authenticate messages match it.
            byte[] ntlmMarker = { (byte)'N', (byte)'T', (byte)'L', (byte)'M', (byte)'S', (byte)'S', (byte)'P', (byte)'\0', (byte)3, (byte)'\0', (byte)'\0', (byte)'\0' };
            return ByteBuffer.StartsWith(PacketUtil.DecodeBase64(gssToken), ntlmMarker);
        }

        /// <summary>
        /// A null or empty authToken means this is the first leg, and a non-empty one carries the
        /// peer's previous token. The return value is the next token to send: null or empty can
        /// come back from the system branch, and an empty array comes back from the managed server
        /// side.
        /// </summary>
        public byte[] GetAuthenticationToken(string protocol, string user, string domain, string password, string host, byte[] authToken, object cert)
        {
            // The trace is restarted only at the start of an exchange, so both legs of one
            // handshake end up in a single log.
            if (authToken == null || authToken.Length == 0)
            {
                _log = new CharBuffer();
            }

            // The domain is split out only when the caller passed none. For example, user
            // "CORP\alice" with an empty domain becomes domain "CORP" and user "alice". The split
            // is at the first backslash.
            if (domain.Length == 0)
            {
                int i = user.IndexOf("\\", System.StringComparison.Ordinal);
                if (i > -1)
                {
                    domain = PacketUtil.SubstringRange(user, 0, i);
                    user = PacketUtil.Tail(user, i + 1);
                }
            }

            // Storing the values in fields is what makes them available to
            // CreateAuthenticateMessage and the hash helpers on the second call, which reads
            // _user, _domain and _password rather than its own parameters.
            if (!user.Equals(_user) || !domain.Equals(_domain) || !password.Equals(_password) || !host.Equals(_host))
            {
                _user = user;
                _domain = domain;
                _password = password;
                _host = host;
            }

            if (CanUseSystemSspi())
            {
                // System SSPI is chosen for the Negotiate or Kerberos protocols (compared
                // case-insensitively), for an empty user together with an empty password, or
                // whenever _useSspi is set. Every other case falls through to the managed NTLM
                // code below.
                if ((PacketUtil.SameIgnoreCase("Negotiate", protocol) || PacketUtil.SameIgnoreCase("Kerberos", protocol)) || (_user.Length == 0 && _password.Length == 0) || _useSspi)
                {
                    // On a first leg, CryptoApi.c is called on the held handles, the same call
                    // ReleaseCredentials makes, before any new token is requested.
                    if (authToken == null || authToken.Length == 0)
                    {
                        CryptoApi.c(ref _credentials, ref _securityContext);
                    }

                    _log.Append("Getting authentication token (System SSPI).").Append("\r\n");
                    try
                    {
                        _log.Append("Parameters:").Append("\r\n");
                        _log.Append("\tauth=\"").Append(protocol).Append("\", remote host=\"").Append(host).Append("\"");
                        _log.Append(", user=\"").Append(user).Append("\", domain=\"").Append(domain).Append("\"");
                        // Only the password's length goes into the trace, never its characters.
                        _log.Append(", password(len)=\"").Append(password == null ? "null" : password.Length + string.Empty).Append("\"");
                        _log.Append(", server side=\"").Append((object)_server).Append("\", credentials=\"").Append(_credentials == null ? "null" : _credentials.ToString()).Append("\"");
                        _log.Append(", security context=\"").Append(_securityContext == null ? "null" : _securityContext.ToString()).Append("\", schannel context=\"").Append(cert == null ? "null" : cert.ToString()).Append("\"");
                        _log.Append(", extended protection=\"").Append((object)_extProtection).Append("\", flags=\"").Append((object)_flags).Append("\"").Append("\r\n");

                        if (authToken != null && authToken.Length > 0)
                        {
                            _log.Append("Input token - ");
                            LogToken(authToken, _log);
                        }

                        // The returned token replaces authToken. The credentials and context
                        // handles are passed by reference, so their values after this call are the
                        // ones the next leg and ProcessMessage use.
                        authToken = CryptoApi.u(protocol, host, user, domain, password, authToken, _server, ref _credentials, ref _securityContext, cert, _extProtection, _flags, _log);
                        if (authToken != null && authToken.Length > 0)
                        {
                            _log.Append("Generated token - ");
                            LogToken(authToken, _log);
                        }

                        // The system user name is logged only when it is not empty or blank. The
                        // finally block below still appends its closing line even if CryptoApi
                        // throws.
                        string systemUser = CryptoApi.D(_securityContext, _credentials);
                        if (!PacketUtil.HasNoText(systemUser))
                        {
                            _log.Append("\tSystem User: ").Append(systemUser).Append("\r\n");
                        }

                        return authToken;
                    }
                    finally
                    {
                        _log.Append("Finished getting authentication token (System SSPI).").Append("\r\n");
                    }
                }
            }

            try
            {
                _log.Append("Getting authentication token.").Append("\r\n");
                _log.Append("Parameters:").Append("\r\n");
                _log.Append("\tprotocol=\"").Append(protocol).Append("\", user=\"").Append(user).Append("\"");
                _log.Append(", domain=\"").Append(domain).Append("\", password(len)=\"").Append(password == null ? "null" : password.Length + string.Empty).Append("\"");
                _log.Append(", server=\"").Append(host).Append("\"");
                _log.Append(", server side=\"").Append((object)_server).Append("\r\n");
                if (authToken != null && authToken.Length > 0)
                {
                    _log.Append("Input token - ");
                    LogToken(authToken, _log);
                }

                // On the managed path a server instance produces no token and gets back
                // ConnectionBase.EmptyBytes. Only the client side builds NTLM messages here.
                if (!_server)
                {
                    byte[] token = null;
                    // The presence of an input token selects the message type: with none, this is
                    // a type 1 negotiate message; with the server's challenge, it is a type 3
                    // authenticate message.
                    if (authToken == null || authToken.Length == 0)
                    {
                        _log.Append("Generating negotiate data.").Append("\r\n");
                        token = CreateNegotiateMessage();
                    }
                    else
                    {
                        _log.Append("Generating authentication data.").Append("\r\n");
                        token = CreateAuthenticateMessage(authToken);
                    }

                    _log.Append("Generated token - ");
                    LogToken(token, _log);
                    return token;
                }

                return ConnectionBase.EmptyBytes;
            }
            finally
            {
                _log.Append("Finished getting authentication token.").Append("\r\n");
            }
        }

        /// <summary>
        /// This uses the same conditions as the system branch of GetAuthenticationToken, except for
        /// the protocol name. When those conditions are not met it returns an empty string rather
        /// than calling CryptoApi.
        /// </summary>
        public string GetSystemUserName()
        {
            if (CanUseSystemSspi() && ((_user.Length == 0 && _password.Length == 0) || _useSspi))
            {
                return CryptoApi.D(_securityContext, _credentials);
            }

            return string.Empty;
        }

        /// <summary>
        /// The client decrypts with the server-to-client sealing key. While that key is still null,
        /// no decryptor is created and _clientDecryptor stays null.
        /// </summary>
        private void EnsureClientDecryptor()
        {
            if (_clientDecryptor == null && _serverSealingKey != null)
            {
                try
                {
                    SymmetricAlgorithm cipher = CryptoHelpers.CreateSymmetricAlgorithm("rc4");
                    CryptoHelpers.SetKey(cipher, _serverSealingKey);
                    _clientDecryptor = cipher.CreateDecryptor();
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    // Cryptographic failures while creating the RC4 decryptor are rethrown as
                    // NtlmException, the exception type callers of this class receive.
                    throw new NtlmException(e);
                }
            }
        }

        private void EnsureServerDecryptor()
        {
            // The server decrypts with the client-to-server sealing key, mirroring
            // EnsureClientDecryptor.
            if (_serverDecryptor == null && _clientSealingKey != null)
            {
                try
                {
                    SymmetricAlgorithm cipher = CryptoHelpers.CreateSymmetricAlgorithm("rc4");
                    CryptoHelpers.SetKey(cipher, _clientSealingKey);
                    _serverDecryptor = cipher.CreateDecryptor();
                }
                catch (System.Security.Cryptography.CryptographicException e)
                {
                    throw new NtlmException(e);
                }
            }
        }

        /// <summary>
        /// messageEncrypted is a one-element array that acts as an output flag. On the managed path
        /// the first 16 bytes of message are the signature and the rest is the sealed payload.
        /// </summary>
        public byte[] ProcessMessage(byte[] message, int padding, bool[] messageEncrypted)
        {
            // On the system SSPI path both decryption and the check are left to CryptoApi.M, and
            // padding is used only there.
            if (CanUseSystemSspi() && _useSspi)
            {
                bool messageConfirmedEncrypted = false;
                byte[] realMessage = CryptoApi.M(_securityContext, message, padding, ref messageConfirmedEncrypted);
                messageEncrypted[0] = messageConfirmedEncrypted;
                return realMessage;
            }
            else
            {
                // The 16-byte signature is taken apart below as follows: 4 version bytes, 8
                // checksum bytes and 4 sequence-number bytes.
                byte[] checksum = PacketUtil.SubArray(message, 0, 16);
                // For example, a 48-byte message gives a 32-byte payload.
                byte[] realMessage = new byte[message.Length - checksum.Length];
                System.Security.Cryptography.ICryptoTransform cipher = null;
                if (_server)
                {
                    EnsureServerDecryptor();
                    cipher = _serverDecryptor;
                }
                else
                {
                    EnsureClientDecryptor();
                    cipher = _clientDecryptor;
                }

                try
                {
                    if (cipher != null)
                    {
                        // The payload is decrypted before the checksum. RC4 is a stream cipher, so
                        // doing it in the other order would decrypt both with the wrong part of
                        // the keystream.
                        cipher.TransformBlock(message, checksum.Length, realMessage.Length, realMessage, 0);
                        messageEncrypted[0] = true;

                        // The signature (MS-NLMP 3.4.4) is checked against this side's sequence number;
                        // its encrypted part runs through the same cipher, keeping it in step for the next message.
                        byte[] seqNum = BitConverter.GetBytes(_receivedSequenceNumber++);
                        // Each side checks with the key the peer signed with: a server uses the
                        // client's signing key, and a client uses the server's.
                        byte[] signingKey = _server ? _clientSigningKey : _serverSigningKey;
                        byte[] expected = null;
                        if (signingKey != null)
                        {
                            expected = PacketUtil.SubArray(HmacMd5Hash(PacketUtil.Concat(seqNum, realMessage), signingKey), 0, 8);
                            // When flag 0x40000000 was negotiated, the 8 HMAC bytes are compared
                            // in encrypted form. They are encrypted with the same stream cipher,
                            // which also advances it.
                            if ((_negotiationFlags & 0x40000000) == 0x40000000)
                            {
                                cipher.TransformBlock(expected, 0, 8, expected, 0);
                            }
                        }
                        else
                        {
                            // Without a signing key, the 12 bytes after the version field are
                            // decrypted in place into checksum. Bytes 4 to 7 are then taken as
                            // received, and the CRC32 of the plaintext is appended to them as the
                            // expected checksum.
                            cipher.TransformBlock(message, 4, 12, checksum, 4);
                            expected = PacketUtil.Concat(PacketUtil.SubArray(checksum, 4, 4), Crc32(realMessage));
                        }

                        // The expected signature is rebuilt as the bytes 1,0,0,0, then the 8
                        // checksum bytes, then the 4-byte sequence number, and has to match all 16
                        // received bytes.
                        if (!PacketUtil.BytesEqual(checksum, PacketUtil.Concat(PacketUtil.Concat(new byte[] { 1, 0, 0, 0 }, expected), seqNum)))
                        {
                            throw new NtlmException(0, "Invalid message signature.");
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new NtlmException(e);
                }

                return realMessage;
            }
        }

        public void SetUseNtlmV2(bool value)
        {
            _useNtlmV2 = value;
        }
        public bool IsNtlmV2Enabled()
        {
            return _useNtlmV2;
        }

        public void SetSessionKeyRequested(bool value)
        {
            _sessionKeyRequested = value;
        }
        public bool IsSessionKeyRequested()
        {
            return _sessionKeyRequested;
        }

        /// <summary>
        /// Writes the 8-byte version block: major and minor bytes, a 16-bit build number, three
        /// zero bytes and the revision byte. With the static values below, that is seven zero bytes
        /// followed by 15.
        /// </summary>
        private static void WriteVersion(NtlmMessage buffer)
        {
            buffer.WriteByte(VersionMajor);
            buffer.WriteByte(VersionMinor);
            buffer.WriteUInt16(VersionBuild);
            buffer.WriteBytes(new byte[3]);
            buffer.WriteUInt8(NtlmRevision);
        }

        /// <summary>
        /// An empty string leaves its field zeroed and does not set the flag. A non-empty one is
        /// appended to the payload and sets the flag in negFlags[0].
        /// </summary>
        private static void AddString(NtlmMessage buffer, string value, string charset, int buffOffset, int[] negFlags, int flag)
        {
            AddBytesWithFlag(buffer, GetBytes(value, charset), buffOffset, negFlags, flag);
        }

        private static void AddBytesWithFlag(NtlmMessage buffer, byte[] value, int buffOffset, int[] negFlags, int flag)
        {
            if (value.Length > 0)
            {
                AddBytes(buffer, value, buffOffset);
                // negFlags is a one-element array, so the flag set here reaches the caller's copy.
                negFlags[0] |= flag;
            }
        }

        private static void AddString(NtlmMessage buffer, string value, string charset, int buffOffset)
        {
            AddBytes(buffer, GetBytes(value, charset), buffOffset);
        }

        /// <summary>
        /// Fills the 8-byte field at buffOffset with the length, the maximum length (equal to the
        /// length) and the offset. The offset is the buffer length just before the bytes are
        /// appended. For example, 10 bytes appended to a 40-byte buffer give 10, 10 and 40. An
        /// empty array leaves the field as written earlier.
        /// </summary>
        private static void AddBytes(NtlmMessage buffer, byte[] bytes, int buffOffset)
        {
            if (bytes.Length > 0)
            {
                buffer.PatchUInt16(buffOffset, bytes.Length);
                buffer.PatchUInt16(buffOffset + 2, bytes.Length);
                buffer.PatchUInt32(buffOffset + 4, (long)buffer.GetLength());
                buffer.WriteBytes(bytes);
            }
        }

        private byte[] CreateNegotiateMessage()
        {
            NtlmMessage bufferToServer = new NtlmBuffer();
            // The placeholder fields written next put the flags at offset 12 and the domain and
            // workstation fields at 16 and 24, which are exactly the offsets patched further down.
            bufferToServer.WriteSignature(String.Empty);
            bufferToServer.WriteUInt32(1);
            bufferToServer.WriteUInt32(0);
            bufferToServer.WriteUInt64(0L);
            bufferToServer.WriteUInt64(0L);

            // Negotiate strings are always ASCII. A UTF-16 choice can only come later, from the
            // server's challenge.
            _stringsCharset = "ASCII";
            string local = String.Empty;
            try
            {
                // If the host name cannot be resolved, the name stays empty. A client then has an
                // empty workstation, which AddString skips without setting its flag.
                local = AddressResolver.GetHostName();
            }
            catch (Exception)
            {
            }

            // A server instance records the local host name as _host. A client derives its
            // workstation name from it, and only while none has been set yet.
            if (_server)
            {
                _host = local;
            }
            else if (_workstation.Length == 0)
            {
                _workstation = GetNetBiosName(local);
            }

            WriteVersion(bufferToServer);

            // These are the flags this client always offers, including Negotiate56 and 0x80000.
            // The signing, sealing and key-exchange bits (0x10, 0x20, 0x40000000) are added below
            // only on request.
            int[] negFlags = { (int)Negotiate56 | 0x20000000 | 0x2000000 | 0x80000 | 0x8000 | 0x200 | 0x4 | 0x2 | 0x1 };
            if (IsSessionKeyRequested())
            {
                negFlags[0] |= 0x10 | 0x20 | 0x40000000;
            }

            // The flags are recorded before the domain and workstation bits are added, so those
            // two bits appear in the sent message but not in _negotiationFlags.
            _negotiationFlags = negFlags[0];

            AddString(bufferToServer, _domain, _stringsCharset, 16, negFlags, 4096);
            AddString(bufferToServer, _workstation, _stringsCharset, 24, negFlags, 8192);
            // The flags field is patched last, so that it includes the bits AddString set for
            // non-empty strings.
            bufferToServer.PatchUInt32(12, (long)negFlags[0]);

            return bufferToServer.ToArray();
        }

        /// <summary>
        /// Reads the server's type 2 challenge in wire order and checks it, then builds the type 3
        /// response. Along the way it sets _negotiationFlags, _stringsCharset and the four signing
        /// and sealing keys that ProcessMessage depends on.
        /// </summary>
        private byte[] CreateAuthenticateMessage(byte[] messageFromServer)
        {
            NtlmMessage messageFromServerBuffer = new NtlmBuffer(messageFromServer);

            /* verify the validity of the supplied NTLM token. */

            if (!messageFromServerBuffer.ReadSignature().Equals("NTLMSSP"))
            {
                throw new NtlmException(0, "Could not process server's NTLM authentication token: invalid signature.");
            }

            // Any message type other than 2 is rejected before any other field is read.
            if (messageFromServerBuffer.ReadUInt32() != 2)
            {
                throw new NtlmException(0, "Could not process server's NTLM authentication token: invalid message type.");
            }

            // This reads the target name field; the maximum-length half is read and discarded.
            int remoteLen = messageFromServerBuffer.ReadUInt16();
            messageFromServerBuffer.ReadUInt16();
            int remoteOffset = messageFromServerBuffer.ReadUInt32();
            string remote = String.Empty;

            // The server's flags replace this side's offer completely. The adjustments below then
            // shape the flags echoed in the authenticate message.
            int serverFlags = messageFromServerBuffer.ReadUInt32();
            _negotiationFlags = serverFlags;

            // When flag 1 is set, all strings become UTF-16 and bit 2 is cleared from the echoed
            // flags. When flag 1 is clear, bit 2 is required, otherwise no charset was agreed.
            if ((serverFlags & 1) == 1)
            {
                _negotiationFlags &= ~2;
                _stringsCharset = "utf-16";
            }
            else if ((serverFlags & 2) != 2)
            {
                throw new NtlmException(0, "Could not process server's NTLM authentication token: no charset negotiated.");
            }

            // The challenge is accepted only if at least one of flags 0x80000 and 512 is set.
            if ((serverFlags & 0x80000) != 0x80000 && (serverFlags & 512) != 512)
            {
                throw new NtlmException(0, "Could not process server's NTLM authentication token: no NTLM version negotiated.");
            }

            if ((serverFlags & 0x80000) != 0x80000)
            {
                _negotiationFlags &= ~0x80000;
            }

            // Flag 4 causes the target name to be decoded. It also sets 0x800000 in this side's
            // flags, and that bit is what makes the NTLMv2 branch below send an empty LM response.
            if ((serverFlags & 4) == 4)
            {
                byte[] remoteRaw = messageFromServerBuffer.GetBytesAt(remoteOffset, remoteLen);
                remote = ConvertToString(remoteRaw, _stringsCharset);
                _negotiationFlags |= 0x800000;
            }

            byte[] serverChallenge = messageFromServerBuffer.ReadBytes(8);

            // The 8 bytes after the challenge are skipped unconditionally before the optional
            // target-info field is read.
            messageFromServerBuffer.ReadBytes(8);

            NtlmMessage targetInfoBuffer = null;
            ObjectList targetInfoList = new ObjectList();
            // The target-info pairs are read until a pair with Id 0 appears. That terminator is
            // not kept; a new one is appended after any channel-binding pair has been added.
            if ((serverFlags & 0x800000) == 0x800000)
            {
                int targetInfoLen = messageFromServerBuffer.ReadUInt16();
                messageFromServerBuffer.ReadUInt16();
                int targetInfoOffset = messageFromServerBuffer.ReadUInt32();
                targetInfoBuffer = new NtlmBuffer(messageFromServerBuffer.GetBytesAt(targetInfoOffset, targetInfoLen));
                AvPair pair = new AvPair(targetInfoBuffer);
                while (pair.Id != 0)
                {
                    targetInfoList.Add(pair);
                    pair = new AvPair(targetInfoBuffer);
                }
            }

            // The server's 8-byte version block is consumed but not used.
            if ((serverFlags & 0x2000000) == 0x2000000)
            {
                messageFromServerBuffer.ReadByte();
                messageFromServerBuffer.ReadByte();
                messageFromServerBuffer.ReadUInt16();
                messageFromServerBuffer.ReadBytes(3);
                messageFromServerBuffer.ReadByte();
            }

            // The six zeroed 8-byte fields cover offsets 12 to 59 and hold the LM, NT, domain,
            // user, workstation and session-key fields patched below. The flags follow at 60 and
            // the version block at 64.
            NtlmMessage messageData = new NtlmBuffer();
            messageData.WriteSignature(String.Empty);
            messageData.WriteUInt32(3);
            messageData.WriteUInt64(0L);
            messageData.WriteUInt64(0L);
            messageData.WriteUInt64(0L);
            messageData.WriteUInt64(0L);
            messageData.WriteUInt64(0L);
            messageData.WriteUInt64(0L);
            messageData.WriteUInt32(_negotiationFlags);

            WriteVersion(messageData);

            // The NT hash is the MD4 of the UTF-16 password, and both the NTLMv1 and NTLMv2
            // branches start from it.
            byte[] hash = GetNtHash();

            byte[] ntlm = null, lm = null;
            byte[] encryptedSessionKey = ConnectionBase.EmptyBytes;
            byte[] sessionKey = null;

            /* Determine the appropriate response keys to return to the server. */
            if (IsNtlmV2Enabled())
            {
                // A fresh random 8-byte client challenge is generated for each authenticate
                // message.
                byte[] clientChallenge = CryptoHelpers.GenerateRandomBytes(8);
                // The user name is uppercased and the domain is left as given, and the two are
                // concatenated before being HMAC'd with the NT hash as key. For example, "alice"
                // in "Corp" hashes "ALICECorp".
                byte[] ntlmV2Hash = HmacMd5Hash(GetBytes(_user.ToUpper(CultureInfo.InvariantCulture) + _domain, "utf-16"), hash);
                if ((_negotiationFlags & 0x800000) == 0x800000)
                {
                    lm = new byte[0];
                }
                else
                {
                    lm = ComputeNtlmV2Response(ntlmV2Hash, clientChallenge, serverChallenge);
                }

                // A channel-binding pair with Id 10 is added only when SetChannelBindings was
                // called with a certificate before this challenge arrived.
                byte[] channelBindingHash = GetChannelBindingHash();
                if (channelBindingHash != null)
                {
                    targetInfoList.Add(new AvPair(10, channelBindingHash));
                }

                targetInfoList.Add(new AvPair());
                byte[] blob = CreateBlob(targetInfoList, clientChallenge);
                // The NT response is the HMAC of the server challenge followed by the blob, and
                // then the blob itself. It is therefore 16 bytes longer than the blob.
                ntlm = ComputeNtlmV2Response(ntlmV2Hash, blob, serverChallenge);

                /* If we're using extended Ntlmssp, we may also be using session key security.
                 * Generate the session keys and apply them as they are supposed to be.
                 */
                if ((_negotiationFlags & 48) != 0)
                {
                    // The first HMAC is the same 16 bytes that begin the NT response. Hashing it a
                    // second time with the same key gives the session base key.
                    byte[] tmp = HmacMd5Hash(PacketUtil.Concat(serverChallenge, blob), ntlmV2Hash);
                    tmp = HmacMd5Hash(tmp, ntlmV2Hash);
                    sessionKey = tmp;
                    // With flag 0x40000000, a random 16-byte session key replaces the base key. It
                    // is sent encrypted with RC4 under the base key, so the server can recover it.
                    if ((_negotiationFlags & 0x40000000) == 0x40000000)
                    {
                        sessionKey = CryptoHelpers.GenerateRandomBytes(16);
                        encryptedSessionKey = Rc4Encrypt(tmp, sessionKey, 0, sessionKey.Length);
                    }
                }
            }
            else
            {
                if ((_negotiationFlags & 0x80000) == 0x80000)
                {
                    // In this NTLMv1 variant the 8 random bytes act as the client challenge, and
                    // they are also sent as the first 8 bytes of the LM response.
                    byte[] lmResp = CryptoHelpers.GenerateRandomBytes(8);
                    NtlmMessage blobBuffer = new NtlmBuffer();
                    blobBuffer.WriteBytes(serverChallenge);
                    blobBuffer.WriteBytes(lmResp);
                    // Only the first 8 of the 16 MD5 bytes are used, because Transform encrypts a
                    // single 8-byte block of its input.
                    ntlm = ComputeDesResponse(hash, Md5(blobBuffer.ToArray()));
                    // The LM response is the client challenge followed by 16 zero bytes, 24 bytes
                    // in total.
                    lm = new byte[24];
                    SystemClock.CopyArray(lmResp, 0, lm, 0, 8);

                    for (int i = 8; i < 24; i++)
                    {
                        lm[i] = 0;
                    }
                }
                else
                {
                    ntlm = ComputeDesResponse(hash, serverChallenge);
                    // With the default setting, the LM response is a copy of the NT response and
                    // no LM hash is computed from the password.
                    if (_reuseNtResponse)
                    {
                        lm = ntlm;
                    }
                    else
                    {
                        byte[] lmHash = GetLmHash(_password);
                        lm = ComputeDesResponse(lmHash, serverChallenge);
                    }
                }

                // Mask 48 means flag 16 or flag 32. A session key is derived only when signing or
                // sealing was negotiated; otherwise sessionKey stays null.
                if ((_negotiationFlags & 48) != 0)
                {
                    // The user session key is MD4 applied to the NT hash, that is, a hash of the
                    // hash.
                    byte[] userKey = Md4Hash(hash);
                    if ((_negotiationFlags & 0x80000) == 0x80000)
                    {
                        // The key-exchange key is an HMAC of the server challenge and the first 8
                        // LM-response bytes (the client challenge). A random session key is then
                        // sent encrypted under it.
                        byte[] newKey = HmacMd5Hash(PacketUtil.Concat(serverChallenge, PacketUtil.SubArray(lm, 0, 8)), userKey);
                        sessionKey = CryptoHelpers.GenerateRandomBytes(16);
                        encryptedSessionKey = Rc4Encrypt(newKey, sessionKey, 0, sessionKey.Length);
                    }
                    else
                    {
                        sessionKey = GetKeyExchangeKey(userKey, lm, serverChallenge);
                    }
                }
            }

            // Flag 16 derives the signing keys and flag 32 the sealing keys. Both derivations
            // return null when sessionKey is null.
            if ((_negotiationFlags & 16) == 16)
            {
                _clientSigningKey = GetSigningKey(sessionKey, "Client");
                _serverSigningKey = GetSigningKey(sessionKey, "Server");
            }

            if ((_negotiationFlags & 32) == 32)
            {
                _clientSealingKey = GetSealingKey(sessionKey, "Client");
                _serverSealingKey = GetSealingKey(sessionKey, "Server");
            }

            // The string fields are appended to the payload in a fixed order: domain, user,
            // workstation, then the LM response, NT response and encrypted session key. Each field
            // records its own offset, so this order only decides where each one lands.
            AddString(messageData, _domain, _stringsCharset, 28);
            AddString(messageData, _user, _stringsCharset, 36);
            AddString(messageData, _workstation, _stringsCharset, 44);

            AddBytes(messageData, lm, 12);
            AddBytes(messageData, ntlm, 20);
            AddBytes(messageData, encryptedSessionKey, 52);

            return messageData.ToArray();
        }

        /// <summary>
        /// Returns null when no certificate was set, and then no channel-binding pair is added.
        /// Otherwise the result is the 16-byte MD5 of the encoded bindings structure.
        /// </summary>
        private byte[] GetChannelBindingHash()
        {
            if (_serverCertificate == null)
            {
                return null;
            }

            byte[] certificateHash = null;
            try
            {
                // The SHA-256 is taken over the encoded certificate as returned by GetEncoded.
                HashAlgorithm sha256 = CryptoHelpers.CreateHashAlgorithm("sha256");
                sha256.Initialize();
                certificateHash = sha256.ComputeHash(_serverCertificate.GetEncoded());
            }
            catch (CryptographicException e)
            {
                throw new NtlmException(e);
            }

            // The binding data is the prefix bytes followed by the 32-byte certificate hash.
            byte[] prefix = PacketUtil.ToBytes("tls-server-end-point:");

            byte[] bindingData = new byte[prefix.Length + certificateHash.Length];
            SystemClock.CopyArray(prefix, 0, bindingData, 0, prefix.Length);
            SystemClock.CopyArray(certificateHash, 0, bindingData, prefix.Length, certificateHash.Length);

            ChannelBindingsBlob bindings = new ChannelBindingsBlob();
            bindings.ApplicationData = bindingData;
            return Md5(bindings.Encode());
        }

        /// <summary>
        /// Builds the client blob: two bytes of 1, two zero bytes, four zero bytes, an 8-byte
        /// timestamp, the 8-byte client challenge, four zero bytes, each encoded pair, then four
        /// closing zero bytes.
        /// </summary>
        private static byte[] CreateBlob(ObjectList targetInfoList, byte[] clientChallenge)
        {
            NtlmBuffer blob = new NtlmBuffer();
            blob.WriteUInt8(1);
            blob.WriteUInt8(1);
            blob.WriteUInt8(0);
            blob.WriteUInt8(0);
            blob.WriteUInt32(0);
            // The Unix time in milliseconds is moved to the file-time epoch and scaled to 100 ns
            // ticks. For example, a Unix time of 0 becomes (0 + 11644473600000) * 10000 =
            // 116444736000000000.
            long time = SystemClock.CurrentTimeMillis();
            time += MillisecondsFrom1601To1970;
            time *= TicksPerMillisecond;
            blob.WriteUInt64(time);
            blob.WriteBytes(clientChallenge);
            blob.WriteUInt32(0);
            // The list's last entry is the terminator pair appended by the caller, so the pairs
            // are written terminated.
            if (targetInfoList != null)
            {
                for (int i = 0; i < targetInfoList.Count; i++)
                {
                    AvPair item = (AvPair)targetInfoList[i];
                    blob.WriteBytes(item.Encode());
                }
            }

            blob.WriteUInt32(0);
            return blob.ToArray();
        }

        /// <summary>
        /// The charset name is looked up at run time, and any failure of that lookup is rethrown as
        /// NtlmException naming the charset.
        /// </summary>
        private static byte[] GetBytes(string value, string charset)
        {
            try
            {
                return System.Text.Encoding.GetEncoding(charset).GetBytes(value);
            }
            catch (System.Exception e)
            {
                throw new NtlmException(e, 0, "Could not get bytes for charset \"" + charset + "\".");
            }
        }

        private static string ConvertToString(byte[] input, string charset)
        {
            try
            {
                return System.Text.Encoding.GetEncoding(charset).GetString(input, 0, input.Length);
            }
            catch (System.Exception e)
            {
                throw new NtlmException(e, 0, "Could not get string for charset \"" + charset + "\".");
            }
        }

        /// <summary>
        /// Picks the key-exchange key for NTLMv1 without flag 0x80000. The choice is made by the
        /// flags in this order: 0x80, then 0x400000, then the unmodified session base key.
        /// </summary>
        private byte[] GetKeyExchangeKey(byte[] sessionBaseKey, byte[] lmResponse, byte[] serverChallenge)
        {
            byte[] ntlm = null;
            byte[] lmHash = GetLmHash(_password);

            if ((_negotiationFlags & 0x80) == 0x80)
            {
                // The result is two DES blocks over the first 8 LM-response bytes: one keyed by
                // the first 7 LM-hash bytes, the other by those bytes followed by four 0xbd bytes.
                // The two blocks are concatenated into 16 bytes.
                byte[] tmp = PacketUtil.SubArray(lmHash, 0, 7);
                byte[] k = PacketUtil.SubArray(lmResponse, 0, 8);
                byte[] response1 = new byte[8];
                Transform(tmp, k, response1, 0);
                byte[] response2 = new byte[8];
                Transform(PacketUtil.Concat(tmp, new byte[] { 0xbd, 0xbd, 0xbd, 0xbd }), k, response2, 0);

                ntlm = PacketUtil.Concat(response1, response2);
            }
            else if ((_negotiationFlags & 0x400000) == 0x400000)
            {
                byte[] tmp = PacketUtil.SubArray(lmHash, 0, 7);
                // In this case the result is the first 7 LM-hash bytes followed by eight zero
                // bytes.
                ntlm = PacketUtil.Concat(tmp, new byte[8]);
            }
            else
            {
                ntlm = sessionBaseKey;
            }

            return ntlm;
        }

        /// <summary>
        /// Returns null, and so selects the CRC32 path in ProcessMessage, unless flag 0x80000 is
        /// set. When it is set, the key is the MD5 of the session key followed by the direction's
        /// magic string, which ends in a zero character.
        /// </summary>
        private byte[] GetSigningKey(byte[] sessionKey, string direction)
        {
            if (sessionKey == null)
            {
                return null;
            }

            byte[] key = null;
            if ((_negotiationFlags & 0x80000) == 0x80000)
            {
                // The direction is compared case-insensitively. Any value other than "Client"
                // gives the server key.
                if (direction.ToUpper(CultureInfo.InvariantCulture).Equals("CLIENT"))
                {
                    key = Md5(PacketUtil.Concat(sessionKey, PacketUtil.ToUtf8Bytes(ClientSigningKeyMagic)));
                }
                else
                {
                    key = Md5(PacketUtil.Concat(sessionKey, PacketUtil.ToUtf8Bytes(serverSigningKeyMagic)));
                }
            }

            return key;
        }

        private byte[] GetSealingKey(byte[] sessionKey, string direction)
        {
            if (sessionKey == null)
            {
                return null;
            }
            else
            {
                byte[] k = null;
                if ((_negotiationFlags & 0x80000) == 0x80000)
                {
                    // With flag 0x80000, the input key length is chosen by the flags: the whole
                    // session key with 0x20000000, 7 bytes with Negotiate56, otherwise 5 bytes.
                    // That material is then hashed with MD5 together with the direction's magic
                    // string.
                    if ((_negotiationFlags & 0x20000000) == 0x20000000)
                    {
                        k = sessionKey;
                    }
                    else if ((_negotiationFlags & Negotiate56) == Negotiate56)
                    {
                        k = PacketUtil.SubArray(sessionKey, 0, 7);
                    }
                    else
                    {
                        k = PacketUtil.SubArray(sessionKey, 0, 5);
                    }

                    if (direction.ToUpper(CultureInfo.InvariantCulture).Equals("CLIENT"))
                    {
                        k = Md5(PacketUtil.Concat(k, PacketUtil.ToUtf8Bytes(ClientSealingKeyMagic)));
                    }
                    else
                    {
                        k = Md5(PacketUtil.Concat(k, PacketUtil.ToUtf8Bytes(serverSealingKeyMagic)));
                    }
                }
                else
                {
                    // Without flag 0x80000, both directions get the same 8-byte key: the first 8
                    // session-key bytes, with the last byte (Negotiate56) or bytes 5 to 7
                    // (otherwise) overwritten with the fixed values shown.
                    if ((_negotiationFlags & Negotiate56) == Negotiate56)
                    {
                        k = PacketUtil.SubArray(sessionKey, 0, 8);
                        k[k.Length - 1] = 0xa0;
                    }
                    else
                    {
                        k = PacketUtil.SubArray(sessionKey, 0, 8);
                        k[5] = 0xe5;
                        k[6] = 0x38;
                        k[7] = 0xb0;
                    }
                }

                return k;
            }
        }

        /// <summary>
        /// This is a bitwise CRC-32 with the reflected polynomial 0xedb88320, starting at all ones
        /// and inverted at the end. For example, empty input leaves 0xffffffff, which inverts to 0,
        /// so the result is four zero bytes.
        /// </summary>
        private static byte[] Crc32(byte[] data)
        {
            uint crc = 0xffffffff;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) == 1 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
                }
            }

            // BitConverter writes the four bytes in the machine's byte order. On little-endian
            // hosts, which is what the signature comparison expects, that is least significant
            // byte first.
            return BitConverter.GetBytes(~crc);
        }

        private static byte[] Md4Hash(byte[] data)
        {
            try
            {
                return CryptoHelpers.ComputeHashOfBytes("md4", data);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new NtlmException(e, 0, "Could not create MD4 hash.");
            }
        }

        private static byte[] Md5(byte[] data)
        {
            try
            {
                return CryptoHelpers.ComputeHashOfBytes("md5", data);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new NtlmException(e, 0, "Could not create MD5 hash.");
            }
        }

        /// <summary>
        /// A new cipher is created on every call, so each encryption starts a fresh keystream. The
        /// long-lived decryptors are not touched.
        /// </summary>
        private byte[] Rc4Encrypt(byte[] key, byte[] src, int off, int len)
        {
            try
            {
                SymmetricAlgorithm cipher = CryptoHelpers.CreateSymmetricAlgorithm("rc4");
                CryptoHelpers.SetKey(cipher, key);
                ICryptoTransform transform = cipher.CreateEncryptor();
                return transform.TransformFinalBlock(src, off, len);
            }
            catch (Exception e)
            {
                throw new NtlmException(e);
            }
        }

        /// <summary>
        /// Spreads 7 key bytes (56 bits) over 8 bytes, 7 bits each in the high positions, and then
        /// sets the low bit so each byte has an odd number of one bits. For example, a high-bit
        /// group of 0x00 becomes 0x01, and 0xfe already has seven ones and stays 0xfe.
        /// </summary>
        private static byte[] SetParity(byte[] key)
        {
            byte[] parityKey = new byte[8];
            parityKey[0] = (byte)(key[0] & 0xfe);
            // Each output byte takes the bits left over from the previous input byte, shifted up,
            // together with the top bits of the next one. The mask & 0xfe then clears the parity
            // position.
            parityKey[1] = (byte)(((key[0] << 7) | ((key[1] & 0xff) >> 1)) & 0xfe);
            parityKey[2] = (byte)(((key[1] << 6) | ((key[2] & 0xff) >> 2)) & 0xfe);
            parityKey[3] = (byte)(((key[2] << 5) | ((key[3] & 0xff) >> 3)) & 0xfe);
            parityKey[4] = (byte)(((key[3] << 4) | ((key[4] & 0xff) >> 4)) & 0xfe);
            parityKey[5] = (byte)(((key[4] << 3) | ((key[5] & 0xff) >> 5)) & 0xfe);
            parityKey[6] = (byte)(((key[5] << 2) | ((key[6] & 0xff) >> 6)) & 0xfe);
            parityKey[7] = (byte)((key[6] << 1) & 0xfe);

            // The loop XORs bits 7 down to 1. A result of 0 means an even count, so bit 0 is set
            // to make the count odd.
            for (int i = 0; i < parityKey.Length; i++)
            {
                byte b = parityKey[i];
                bool needsParity = (((b >> 7) ^ (b >> 6) ^ (b >> 5) ^ (b >> 4) ^ (b >> 3) ^ (b >> 2) ^ (b >> 1)) & 0x01) == 0x00;
                if (needsParity)
                {
                    parityKey[i] |= 0x01;
                }
            }

            return parityKey;
        }

        /// <summary>
        /// Encrypts exactly one 8-byte block, src[0..8], with DES in ECB mode without padding, and
        /// writes it to dest[offset..offset+8].
        /// </summary>
        private static void Transform(byte[] key, byte[] src, byte[] dest, int offset)
        {
            // For a weak or semi-weak DES key, the eight output bytes are set to zero and nothing
            // is encrypted.
            if (CryptoHelpers.IsSemiWeakDesKey(key) || CryptoHelpers.IsWeakDesKey(key))
            {
                for (int i = offset; i < offset + 8; i++)
                {
                    dest[i] = 0x00;
                }
            }
            else
            {
                try
                {
                    SymmetricAlgorithm cipher = CryptoHelpers.CreateSymmetricAlgorithm("des");
                    CryptoHelpers.SetPaddingMode(cipher, PaddingMode.None);
                    CryptoHelpers.SetCipherMode(cipher, CipherMode.ECB);
                    CryptoHelpers.SetKey(cipher, key);
                    cipher.CreateEncryptor().TransformBlock(src, 0, 8, dest, offset);
                }
                catch (System.Exception e)
                {
                    throw new NtlmException(e, 0, "Could not DES-encrypt data.");
                }
            }
        }

        /// <summary>
        /// The 16-byte key is split into three DES keys: bytes 0 to 6, bytes 7 to 13, and bytes 14
        /// and 15 followed by five zeros. The same 8-byte block is encrypted under each, giving a
        /// 24-byte response.
        /// </summary>
        private static byte[] ComputeDesResponse(byte[] key, byte[] data)
        {
            byte[] ret = new byte[24];
            byte[] first = PacketUtil.SubArray(key, 0, 7);
            byte[] second = PacketUtil.SubArray(key, 7, 7);
            byte[] third = new byte[] { key[14], key[15], 0, 0, 0, 0, 0 };
            Transform(SetParity(first), data, ret, 0);
            Transform(SetParity(second), data, ret, 8);
            Transform(SetParity(third), data, ret, 16);
            return ret;
        }

        private static string GetNetBiosName(string hostname)
        {
            return hostname.ToUpper(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The password is encoded as UTF-16 before hashing; no uppercasing is applied, unlike
        /// GetLmHash.
        /// </summary>
        private byte[] GetNtHash()
        {
            return Md4Hash(GetBytes(_password, "utf-16"));
        }

        /// <summary>
        /// The password is uppercased and encoded as ASCII, and only the first 14 bytes count. Each
        /// 7-byte half, padded with zeros, is parity-expanded and used to encrypt MagicKs. For
        /// example, "abc" gives low = 'A','B','C',0,0,0,0 and a high half of all zeros.
        /// </summary>
        private static byte[] GetLmHash(string password)
        {
            byte[] pwd = GetBytes(password.ToUpper(CultureInfo.InvariantCulture), "US-ASCII");
            byte[] low = new byte[7];
            byte[] high = new byte[7];
            int i = 0;
            // The index i carries over from loop to loop, so the four loops together fill
            // positions 0 to 13 exactly once.
            int len = Math.Min(7, pwd.Length);
            for (; i < len; i++)
            {
                low[i] = pwd[i];
            }

            for (; i < 7; i++)
            {
                low[i] = 0;
            }

            len = Math.Min(14, pwd.Length);
            for (; i < len; i++)
            {
                high[i - 7] = pwd[i];
            }

            for (; i < 14; i++)
            {
                high[i - 7] = 0;
            }

            byte[] hash = new byte[16];
            Transform(SetParity(low), MagicKs, hash, 0);
            Transform(SetParity(high), MagicKs, hash, 8);
            return hash;
        }

        /// <summary>
        /// Every HMAC-MD5 in this class goes through this method, so FIPS mode stops the NTLMv2
        /// responses, the extended session keys in NTLMv1, and the signature check in
        /// ProcessMessage alike.
        /// </summary>
        private static byte[] HmacMd5Hash(byte[] data, byte[] key)
        {
            if (ConnectionBase.FipsMode)
            {
                throw new NtlmException("NTLMv2 is not supported in FIPS compliance mode.");
            }

            byte[] hash = null;
            try
            {
                HmacMd5 md = new HmacMd5(key);
                hash = md.ComputeHash(data);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new NtlmException(e);
            }

            return hash;
        }

        /// <summary>
        /// Returns the HMAC of serverChallenge followed by value, then value itself. For example,
        /// an 8-byte client challenge gives 16 + 8 = 24 bytes.
        /// </summary>
        private static byte[] ComputeNtlmV2Response(byte[] ntlmV2Hash, byte[] value, byte[] serverChallenge)
        {
            byte[] buff = new byte[serverChallenge.Length + value.Length];
            SystemClock.CopyArray(serverChallenge, 0, buff, 0, serverChallenge.Length);
            SystemClock.CopyArray(value, 0, buff, serverChallenge.Length, value.Length);
            byte[] inner = HmacMd5Hash(buff, ntlmV2Hash);
            byte[] tmpbuff = new byte[inner.Length + value.Length];
            SystemClock.CopyArray(inner, 0, tmpbuff, 0, inner.Length);
            SystemClock.CopyArray(value, 0, tmpbuff, inner.Length, value.Length);
            return tmpbuff;
        }

        private static string ToHexString(byte[] bin)
        {
            if (bin == null || bin.Length == 0)
            {
                return string.Empty;
            }

            return PacketUtil.BytesToString(PacketUtil.ToHexBytes(bin, false));
        }

        /// <summary>
        /// Writes a readable trace of a token into log. It returns at once when log is null, and
        /// only notes an empty token. Parsing errors inside either decoder are caught and logged
        /// rather than thrown, so logging cannot break an exchange.
        /// </summary>
        internal static void LogToken(byte[] token, CharBuffer log)
        {
            if (log == null)
            {
                return;
            }

            if (token == null || token.Length == 0)
            {
                log.Append("Token is empty.").Append("\r\n");
                return;
            }

            // Tokens starting with the NTLM signature and its zero byte are decoded field by field
            // according to their message type. Any other type value is reported by signature and
            // length only.
            if (ByteBuffer.StartsWith(token, PacketUtil.ToUtf8Bytes("NTLMSSP\0")))
            {
                log.Append("Found NTLM token:").Append("\r\n");
                log.Append("\tLength: ").Append((object)token.Length).Append("\r\n");
                try
                {
                    NtlmMessage buffer = new NtlmBuffer(token);
                    string sig = buffer.ReadSignature();
                    int type = buffer.ReadUInt32();
                    log.Append("\tNTLMSSP Signature: " + sig).Append("\r\n");
                    if (type == 2)
                    {
                        log.Append("\tNTLM Message Type: Challenge").Append("\r\n");
                        int targetNameLen = buffer.ReadUInt16();
                        int targetNameMaxLen = buffer.ReadUInt16();
                        int targetNameOffset = buffer.ReadUInt32();
                        int flags = buffer.ReadUInt32();
                        log.Append("\tFlags: ").Append(PacketUtil.FormatHex32(flags)).Append("\r\n");
                        string charset = "ASCII";
                        // Flag 1 in the challenge selects UTF-16 for the target name, matching the
                        // charset choice in CreateAuthenticateMessage.
                        if ((flags & 1) == 1)
                        {
                            charset = "utf-16";
                        }

                        LogStringField("Target Name", buffer, targetNameOffset, targetNameLen, targetNameMaxLen, charset, log);
                        byte[] challenge = buffer.ReadBytes(8);
                        log.Append("\tChallenge: ").Append(PacketUtil.BytesToString(PacketUtil.ToHexBytes(challenge, true))).Append("\r\n");

                        // The trace reads the 8 bytes after the challenge only when flag 0x4000 is
                        // set, so later fields are read from a different position when that flag
                        // is clear.
                        if ((flags & 0x4000) == 0x4000)
                        {
                            byte[] serverContext = buffer.ReadBytes(8);
                            log.Append("\tReserved: ").Append(PacketUtil.BytesToString(PacketUtil.ToHexBytes(serverContext, true))).Append("\r\n");
                        }

                        if ((flags & 0x800000) == 0x800000)
                        {
                            int targetInfoLen = buffer.ReadUInt16();
                            int targetInfoMaxLen = buffer.ReadUInt16();
                            int targetInfoOffset = buffer.ReadUInt32();
                            if (targetInfoLen > 0)
                            {
                                // The shorter of the length and the maximum length is used when
                                // reading a field.
                                byte[] targetInfoRaw = buffer.GetBytesAt(targetInfoOffset, targetInfoLen < targetInfoMaxLen ? targetInfoLen : targetInfoMaxLen);
                                log.Append("\tTarget Information: ");
                                NtlmMessage targetInfoBuffer = new NtlmBuffer(targetInfoRaw);
                                AvPair item = new AvPair(targetInfoBuffer);
                                while (item.Id != 0)
                                {
                                    log.Append("Type: ");
                                    switch (item.Id)
                                    {
                                        case 1:
                                            log.Append("1 (Server name)");
                                            break;

                                        case 2:
                                            log.Append("2 (Domain name)");
                                            break;

                                        case 3:
                                            log.Append("3 (DNS server name)");
                                            break;

                                        case 4:
                                            log.Append("4 (DNS domain name)");
                                            break;

                                        case 7:
                                            log.Append("7 (Timestamp)");
                                            break;

                                        default:
                                            log.Append((object)item.Id);
                                            break;
                                    }

                                    string subItemValue = PacketUtil.DecodeString(item.Value, "utf-16");
                                    // A timestamp pair (Id 7) is re-encoded, its 4 header bytes
                                    // are skipped, and the ticks are converted back to Unix
                                    // milliseconds, the reverse of CreateBlob. For example,
                                    // 116444736000000000 / 10000 - 11644473600000 = 0.
                                    if (item.Id == 7)
                                    {
                                        NtlmMessage itemBuffer = new NtlmBuffer(item.Encode());
                                        itemBuffer.ReadBytes(4);
                                        long time = itemBuffer.ReadUInt64() / TicksPerMillisecond;
                                        time -= MillisecondsFrom1601To1970;
                                        FileTimeValue date = new FileTimeValue(time);
                                        subItemValue = date.ToString();
                                    }

                                    log.Append(", Data: ").Append(subItemValue);
                                    log.Append("\t");
                                    item = new AvPair(targetInfoBuffer);
                                }

                                log.Append("\r\n");
                            }
                        }

                        if ((flags & 0x2000000) == 0x2000000)
                        {
                            LogVersion(buffer, log);
                        }
                    }
                    else if (type == 1)
                    {
                        log.Append("\tNTLM Message Type: Negotiate").Append("\r\n");

                        int localFlags = buffer.ReadUInt32();
                        log.Append("\tFlags: ").Append(PacketUtil.FormatHex32(localFlags)).Append("\r\n");

                        // A negotiate message of 16 bytes or fewer has no domain or workstation
                        // fields, so only its flags are logged.
                        if (buffer.GetLength() > 16)
                        {
                            /* read domain information from the header */
                            int len = buffer.ReadUInt16();
                            int maxlen = buffer.ReadUInt16();
                            int offset = buffer.ReadUInt32();
                            int prevoffset = offset;

                            int lenWork = buffer.ReadUInt16();
                            int maxlenWork = buffer.ReadUInt16();
                            int offsetWork = buffer.ReadUInt32();
                            if (prevoffset > offsetWork)
                            {
                                prevoffset = offsetWork;
                            }

                            // A version block is present when the read position is still below the
                            // lowest payload offset, or when both offsets are zero and bytes
                            // remain. For example, position 32 with a payload at 40 leaves room
                            // for the 8-byte block.
                            if (buffer.GetPosition() < prevoffset || (prevoffset <= 0 && buffer.GetRemaining() > 0))
                            {
                                LogVersion(buffer, log);
                            }

                            LogStringField("Supplied Domain", buffer, offset, len, maxlen, "ASCII", log);
                            LogStringField("Supplied Workstation", buffer, offsetWork, lenWork, maxlenWork, "ASCII", log);
                        }
                    }
                    else if (type == 3)
                    {
                        log.Append("\tNTLM Message Type: Authenticate").Append("\r\n");
                        int lenLm = buffer.ReadUInt16();
                        int maxlenLm = buffer.ReadUInt16();
                        int offsetLm = buffer.ReadUInt32();
                        // prevoffset tracks the smallest payload offset. Header fields are read
                        // only while the position stays below it, which is how shorter
                        // authenticate headers are detected.
                        int prevoffset = offsetLm;

                        int lenNtlm = buffer.ReadUInt16();
                        int maxlenNtlm = buffer.ReadUInt16();
                        int offsetNtlm = buffer.ReadUInt32();
                        if (prevoffset > offsetNtlm)
                        {
                            prevoffset = offsetNtlm;
                        }

                        int len = buffer.ReadUInt16();
                        int maxlen = buffer.ReadUInt16();
                        int offset = buffer.ReadUInt32();
                        if (prevoffset > offset)
                        {
                            prevoffset = offset;
                        }

                        int lenUser = buffer.ReadUInt16();
                        int maxlenUser = buffer.ReadUInt16();
                        int offsetUser = buffer.ReadUInt32();
                        if (prevoffset > offsetUser)
                        {
                            prevoffset = offsetUser;
                        }

                        int lenWork = buffer.ReadUInt16();
                        int maxlenWork = buffer.ReadUInt16();
                        int offsetWork = buffer.ReadUInt32();
                        if (prevoffset > offsetWork)
                        {
                            prevoffset = offsetWork;
                        }

                        int lenSession = 0;
                        int maxlenSession = 0;
                        int offsetSession = 0;
                        int flags = 0;

                        // The session-key field and the flags are read only if the header reaches
                        // that far. Otherwise the flags stay 0, and the strings below are decoded
                        // as ASCII.
                        if (buffer.GetPosition() < prevoffset || (prevoffset <= 0 && buffer.GetRemaining() > 0))
                        {
                            lenSession = buffer.ReadUInt16();
                            maxlenSession = buffer.ReadUInt16();
                            offsetSession = buffer.ReadUInt32();
                            flags = buffer.ReadUInt32();
                            log.Append("\tFlags: ").Append(PacketUtil.FormatHex32(flags)).Append("\r\n");
                            if (buffer.GetPosition() < prevoffset || (prevoffset <= 0 && buffer.GetRemaining() > 0))
                            {
                                LogVersion(buffer, log);
                            }
                        }

                        string charset = "ASCII";
                        if ((flags & 1) == 1)
                        {
                            charset = "utf-16";
                        }

                        LogStringField("Domain Name", buffer, offset, len, maxlen, charset, log);
                        LogStringField("User", buffer, offsetUser, lenUser, maxlenUser, charset, log);
                        LogStringField("Workstation", buffer, offsetWork, lenWork, maxlenWork, charset, log);
                        LogBytesField("LM/LMv2 Response", buffer, offsetLm, lenLm, maxlenLm, log);
                        LogBytesField("NTLM/NTLMv2 Response", buffer, offsetNtlm, lenNtlm, maxlenNtlm, log);
                        LogBytesField("Session Key", buffer, offsetSession, lenSession, maxlenSession, log);
                    }
                }
                catch (System.Exception e)
                {
                    log.Append("Log token error: " + NtlmException.MessageOf(e)).Append("\r\n");
                }
            }
            else if ((token[0] & 0x60) == 0x60)
            {
                log.Append("Found GSS-API token:").Append("\r\n");
                try
                {
                    BerCodec asn1 = new BerCodec(token);
                    asn1.TrimToContent();
                    string oid = asn1.ReadOidString();
                    log.Append("\tOID: ").Append(oid).Append("\r\n");
                    if (oid != null && oid.Equals("1.3.6.1.5.5.2"))
                    {
                        log.Append("\tFound SPNEGO token. ");
                        asn1 = asn1.ReadNestedReader();
                        // Inside the SPNEGO wrapper, tag 160 is logged as an init token and tag
                        // 161 as a response token. In an init token, tag 160 holds the mechanism
                        // OIDs and tag 162 holds the mechanism token.
                        if (asn1.GetTag() == 160)
                        {
                            log.Append("Init token (NegTokenInit):").Append("\r\n");
                            asn1 = asn1.ReadNestedReader();
                            while (!asn1.IsExhausted())
                            {
                                BerCodec sub = asn1.ReadNestedReader();
                                if (sub.GetTag() == 160)
                                {
                                    log.Append("\t\tFound mech types: ").Append("\r\n");
                                    sub = sub.ReadNestedReader();
                                    while (!sub.IsExhausted())
                                    {
                                        log.Append("\t\t\t").Append(sub.ReadOidString()).Append("\r\n");
                                    }
                                }
                                else if (sub.GetTag() == 162)
                                {
                                    byte[] mechData = sub.ReadValueBytes();
                                    log.Append("\t\tFound mech token, length is ").Append((object)mechData.Length).Append(".");
                                    // An embedded token starting the same way is unwrapped. Only
                                    // the OID 1.2.840.113554.1.2.2 is decoded further, as
                                    // Kerberos.
                                    if (mechData.Length > 0 && (mechData[0] & 0x60) == 0x60)
                                    {
                                        BerCodec subAsn = new BerCodec(mechData);
                                        subAsn.TrimToContent();
                                        string subMech = subAsn.ReadOidString();
                                        if (subMech != null && subMech.Equals("1.2.840.113554.1.2.2"))
                                        {
                                            log.Append(" Kerberos ");
                                            // The two-byte token id is read one byte at a time,
                                            // and only the first byte decides the label. Ids 1, 2
                                            // and 3 are all passed to LogKerberosToken.
                                            int tokenId = subAsn.ReadByte();
                                            subAsn.ReadByte();
                                            if (tokenId == 1)
                                            {
                                                log.Append("KRB_AP_REQ token:").Append("\r\n");
                                                LogKerberosToken(subAsn, log, "\t\t\t");
                                            }
                                            else if (tokenId == 2)
                                            {
                                                log.Append("KRB_AP_REP token:").Append("\r\n");
                                                LogKerberosToken(subAsn, log, "\t\t\t");
                                            }
                                            else if (tokenId == 3)
                                            {
                                                log.Append("KRB_ERROR token:").Append("\r\n");
                                                LogKerberosToken(subAsn, log, "\t\t\t");
                                            }
                                            else
                                            {
                                                log.Append("Unknown type(").Append((object)tokenId).Append(")").Append("\r\n");
                                            }
                                        }
                                        else
                                        {
                                            log.Append("\t\tUnknown mech token, OID is ").Append(subMech).Append("\r\n");
                                        }
                                    }
                                    else
                                    {
                                        log.Append("\r\n");
                                    }
                                }
                            }
                        }
                        else if (asn1.GetTag() == 161)
                        {
                            log.Append("Response token (NegTokenTarg).").Append("\r\n");
                        }
                        else
                        {
                            log.Append("Unknown token type (").Append((object)asn1.GetTag()).Append(").").Append("\r\n");
                        }
                    }
                    else
                    {
                        log.Append("Unknown token OID.");
                    }
                }
                catch (System.Exception e)
                {
                    log.Append("Log token error: " + NtlmException.MessageOf(e)).Append("\r\n");
                }
            }
            else
            {
                log.Append("Unknown token type.").Append("\r\n");
            }

            // The raw hex dump is appended for every non-empty token, whether or not decoding
            // succeeded.
            log.Append("\tRaw Data: ").Append(ToHexString(token)).Append("\r\n");
        }

        /// <summary>
        /// Reads the same 8-byte layout that WriteVersion writes: two bytes, a 16-bit build number,
        /// three skipped bytes and the revision byte.
        /// </summary>
        private static void LogVersion(NtlmMessage buffer, CharBuffer log)
        {
            log.Append("\tOS Version: Version ");
            log.Append(buffer.ReadByte());
            log.Append('.');
            log.Append(buffer.ReadByte());
            log.Append(" (Build ");
            log.Append((object)buffer.ReadUInt16());
            log.Append("); ");

            buffer.ReadBytes(3);
            log.Append("NTLM Current Revision ");
            log.Append(buffer.ReadByte()).Append("\r\n");
        }

        /// <summary>
        /// Fields with zero length are skipped. Otherwise the shorter of the length and the maximum
        /// length is decoded with the given charset.
        /// </summary>
        private static void LogStringField(string name, NtlmMessage responseBuffer, int offset, int len, int maxLength, string charset, CharBuffer log)
        {
            if (len > 0)
            {
                byte[] data = responseBuffer.GetBytesAt(offset, len < maxLength ? len : maxLength);
                log.Append("\t" + name + ": ").Append(ConvertToString(data, charset)).Append("\r\n");
            }
        }

        /// <summary>
        /// Same bounds as LogStringField, but the bytes are shown as hex in groups of 8.
        /// </summary>
        private static void LogBytesField(string name, NtlmMessage responseBuffer, int offset, int len, int maxLength, CharBuffer log)
        {
            if (len > 0)
            {
                byte[] data = responseBuffer.GetBytesAt(offset, len < maxLength ? len : maxLength);
                log.Append("\t" + name + ": ").Append(PacketUtil.BytesToString(PacketUtil.ToGroupedHexBytes(8, data, true))).Append("\r\n");
            }
        }

        /// <summary>
        /// Walks the ASN.1 message: protocol version, message type, and for type 14 the options,
        /// the ticket's version, realm and principal names, and finally the encryption type of the
        /// authenticator. Type 30 is only labelled.
        /// </summary>
        private static void LogKerberosToken(BerCodec asn1, CharBuffer log, string indent)
        {
            if (asn1 == null || log == null)
            {
                return;
            }

            if (indent == null)
            {
                indent = "";
            }

            asn1 = asn1.ReadNestedReader();
            asn1.TrimToContent();

            BerCodec num = asn1.ReadNestedReader();
            log.Append(indent).Append("Pvno : ").Append((object)num.ReadInteger()).Append("\r\n");
            num = asn1.ReadNestedReader();
            int ptype = num.ReadInteger();
            log.Append(indent).Append("NSG Type : ");
            if (ptype == 14)
            {
                log.Append("AP-REQ (14)").Append("\r\n");
                num = asn1.ReadNestedReader();
                log.Append(indent).Append("APOptions: ");
                byte[] apOption = num.ReadValueBytes();
                // Option bits 0x40 and 0x20 are read from the fourth byte from the end, and only
                // when there are at least 4 bytes. Shorter values are logged as Unknown.
                if (apOption != null && apOption.Length >= 4)
                {
                    log.Append("use-session-key(").Append((apOption[apOption.Length - 4] & 0x40) == 0x40 ? "1" : "0").Append(") ");
                    log.Append("mutual-required(").Append((apOption[apOption.Length - 4] & 0x20) == 0x20 ? "1" : "0").Append(") ");
                    log.Append(PacketUtil.BytesToString(PacketUtil.ToGroupedHexBytes(8, apOption, true))).Append("\r\n");
                }
                else
                {
                    log.Append("Unknown").Append("\r\n");
                }

                num = asn1.ReadNestedReader();
                BerCodec ticket = num.ReadNestedReader();
                ticket.TrimToContent();

                num = ticket.ReadNestedReader();
                log.Append(indent).Append("Ticket: ").Append("\r\n");
                log.Append(indent).Append("\tTkt-vno: ").Append((object)num.ReadInteger()).Append("\r\n");
                num = ticket.ReadNestedReader();
                log.Append(indent).Append("\tRealm: ").Append(PacketUtil.Utf8String(num.ReadValueBytes())).Append("\r\n");

                num = ticket.ReadNestedReader();
                num.TrimToContent();
                log.Append(indent).Append("\tPrincipal Name: type(").Append((object)num.ReadNestedReader().ReadInteger()).Append(")").Append("\r\n");
                num = num.ReadNestedReader();
                num.TrimToContent();
                // Each remaining element of the principal's name sequence is logged as one UTF-8
                // name.
                while (!num.IsExhausted())
                {
                    log.Append(indent).Append("\t\tName: ").Append(PacketUtil.Utf8String(num.ReadValueBytes())).Append("\r\n");
                }

                num = asn1.ReadNestedReader();

                num = num.ReadNestedReader();
                num.TrimToContent();
                log.Append(indent).Append("Authenticator Encryption Type: ").Append((object)num.ReadInteger()).Append("\r\n");
            }
            else if (ptype == 30)
            {
                log.Append("KRB-ERROR (30)").Append("\r\n");
            }
            else
            {
                log.Append("Unknown (").Append((object)ptype).Append(")").Append("\r\n");
            }
        }

        /// <summary>
        /// These magic strings end in a zero character that is kept when they are converted to
        /// UTF-8 and appended to the session key before hashing.
        /// </summary>
        private static string ClientSigningKeyMagic = "session key to client-to-server signing key magic constant\0";
        private static string ClientSealingKeyMagic = "session key to client-to-server sealing key magic constant\0";
        private static string serverSigningKeyMagic = "session key to server-to-client signing key magic constant\0";
        private static string serverSealingKeyMagic = "session key to server-to-client sealing key magic constant\0";
        /// <summary>
        /// Negotiate56 is both part of the offered flags and a selector in GetSealingKey. It is
        /// cast to int when combined with the other flags.
        /// </summary>
        private static uint Negotiate56 = 0x80000000;
        private static byte VersionMajor = 0;
        private static byte VersionMinor = 0;
        private static int VersionBuild = 0;
        /// <summary>
        /// Written as the last byte of every version block built here. The three version fields
        /// above it are zero.
        /// </summary>
        private static int NtlmRevision = 15;
        /// <summary>
        /// Constant block that GetLmHash encrypts under each half of the password.
        /// </summary>
        private static byte[] MagicKs = { (byte)'K', (byte)'G', (byte)'S', (byte)'!', (byte)'@', (byte)'#', (byte)'$', (byte)'%' };
        /// <summary>
        /// The byte sequence IsKerberosToken searches for inside a decoded token.
        /// </summary>
        private static byte[] _kerberosOid = { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x12, 0x01, 0x02, 0x02 };
    }
}
