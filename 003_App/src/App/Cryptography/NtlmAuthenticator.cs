using System;
using System.Globalization;
using System.Security.Cryptography;

namespace App.Cryptography
{
    internal sealed class NtlmAuthenticator : NtlmProviderBase
    {
        private const long MillisecondsFrom1601To1970 = 11644473600000L;
        private const long TicksPerMillisecond = 10000L;

        private int _negotiationFlags = 0;
        private bool _server = false;
        private ICryptoTransform _serverDecryptor = null;
        private ICryptoTransform _clientDecryptor = null;
        private byte[] _clientSigningKey = null;
        private byte[] _clientSealingKey = null;
        private byte[] _serverSigningKey = null;
        private byte[] _serverSealingKey = null;
        private string _stringsCharset = "ASCII";
        private string _user = "";
        private string _domain = "";
        private string _password = "";
        private string _workstation = "";
        private string _host = "";
        private bool _useSspi = false;
        private bool _extProtection = false;
        private bool _reuseNtResponse = true;
        private int _receivedSequenceNumber = 0;
        private object _credentials = null;
        private object _securityContext = null;
        private int _flags = 0;
        private bool _authComplete = false;
        private bool _sessionKeyRequested = false;
        private Certificate _serverCertificate = null;
        private CharBuffer _log = new CharBuffer();

        public NtlmAuthenticator(bool server, bool useSspi, bool extProtection)
        {
            _server = server;
            _useSspi = useSspi;
            _extProtection = extProtection;
        }

        public string GetLog()
        {
            string log = _log.g();
            return log;
        }

        public void SetSendLmResponse(bool include)
        {
            _reuseNtResponse = include;
        }

        public void SetChannelBindings(Certificate certificate)
        {
            _serverCertificate = certificate;
        }

        ~NtlmAuthenticator()
        {
            ReleaseCredentials();
        }

        public void ReleaseCredentials()
        {
            if (CanUseSystemSspi() && (_credentials != null || _securityContext != null))
            {
                CryptoApi.c(ref _credentials, ref _securityContext);
            }

            GC.SuppressFinalize(this);
        }

        private bool CanUseSystemSspi()
        {
            bool good = !ConnectionBase.w() && ConnectionBase.D();
            return good;
        }

        public static bool IsKerberosToken(string protocol)
        {
            if (PacketUtil.uh(protocol))
            {
                return false;
            }

            return ByteBuffer.g(PacketUtil.a(protocol), _kerberosOid) > 0;
        }

        public static bool IsAuthenticateToken(string gssToken)
        {
            if (PacketUtil.uh(gssToken))
            {
                return false;
            }

            if (gssToken.StartsWith("NTLM ", System.StringComparison.Ordinal))
            {
                gssToken = PacketUtil.ii(gssToken, 5);
            }

            byte[] ntlmMarker = { (byte)'N', (byte)'T', (byte)'L', (byte)'M', (byte)'S', (byte)'S', (byte)'P', (byte)'\0', (byte)3, (byte)'\0', (byte)'\0', (byte)'\0' };
            return ByteBuffer.J(PacketUtil.a(gssToken), ntlmMarker);
        }

        public byte[] GetAuthenticationToken(string protocol, string user, string domain, string password, string host, byte[] authToken, object cert)
        {
            if (authToken == null || authToken.Length == 0)
            {
                _log = new CharBuffer();
            }

            if (domain.Length == 0)
            {
                int i = user.IndexOf("\\", System.StringComparison.Ordinal);
                if (i > -1)
                {
                    domain = PacketUtil.CJ(user, 0, i);
                    user = PacketUtil.ii(user, i + 1);
                }
            }

            if (!user.Equals(_user) || !domain.Equals(_domain) || !password.Equals(_password) || !host.Equals(_host))
            {
                _user = user;
                _domain = domain;
                _password = password;
                _host = host;
            }

            if (CanUseSystemSspi())
            {
                if ((PacketUtil.iy("Negotiate", protocol) || PacketUtil.iy("Kerberos", protocol)) || (_user.Length == 0 && _password.Length == 0) || _useSspi)
                {
                    if (authToken == null || authToken.Length == 0)
                    {
                        CryptoApi.c(ref _credentials, ref _securityContext);
                    }

                    _log.Fu("Getting authentication token (System SSPI).").Fu("\r\n");
                    try
                    {
                        _log.Fu("Parameters:").Fu("\r\n");
                        _log.Fu("\tauth=\"").Fu(protocol).Fu("\", remote host=\"").Fu(host).Fu("\"");
                        _log.Fu(", user=\"").Fu(user).Fu("\", domain=\"").Fu(domain).Fu("\"");
                        _log.Fu(", password(len)=\"").Fu(password == null ? "null" : password.Length + string.Empty).Fu("\"");
                        _log.Fu(", server side=\"").Fu((object)_server).Fu("\", credentials=\"").Fu(_credentials == null ? "null" : _credentials.ToString()).Fu("\"");
                        _log.Fu(", security context=\"").Fu(_securityContext == null ? "null" : _securityContext.ToString()).Fu("\", schannel context=\"").Fu(cert == null ? "null" : cert.ToString()).Fu("\"");
                        _log.Fu(", extended protection=\"").Fu((object)_extProtection).Fu("\", flags=\"").Fu((object)_flags).Fu("\"").Fu("\r\n");

                        if (authToken != null && authToken.Length > 0)
                        {
                            _log.Fu("Input token - ");
                            LogToken(authToken, _log);
                        }

                        authToken = CryptoApi.u(protocol, host, user, domain, password, authToken, _server, ref _credentials, ref _securityContext, cert, _extProtection, _flags, _log);
                        if (authToken != null && authToken.Length > 0)
                        {
                            _log.Fu("Generated token - ");
                            LogToken(authToken, _log);
                        }

                        string systemUser = CryptoApi.D(_securityContext, _credentials);
                        if (!PacketUtil.uh(systemUser))
                        {
                            _log.Fu("\tSystem User: ").Fu(systemUser).Fu("\r\n");
                        }

                        return authToken;
                    }
                    finally
                    {
                        _log.Fu("Finished getting authentication token (System SSPI).").Fu("\r\n");
                    }
                }
            }

            try
            {
                _log.Fu("Getting authentication token.").Fu("\r\n");
                _log.Fu("Parameters:").Fu("\r\n");
                _log.Fu("\tprotocol=\"").Fu(protocol).Fu("\", user=\"").Fu(user).Fu("\"");
                _log.Fu(", domain=\"").Fu(domain).Fu("\", password(len)=\"").Fu(password == null ? "null" : password.Length + string.Empty).Fu("\"");
                _log.Fu(", server=\"").Fu(host).Fu("\"");
                _log.Fu(", server side=\"").Fu((object)_server).Fu("\r\n");
                if (authToken != null && authToken.Length > 0)
                {
                    _log.Fu("Input token - ");
                    LogToken(authToken, _log);
                }

                if (!_server)
                {
                    byte[] nil = null;
                    if (authToken == null || authToken.Length == 0)
                    {
                        _log.Fu("Generating negotiate data.").Fu("\r\n");
                        nil = CreateNegotiateMessage();
                    }
                    else
                    {
                        _log.Fu("Generating authentication data.").Fu("\r\n");
                        nil = CreateAuthenticateMessage(authToken);
                    }

                    _log.Fu("Generated token - ");
                    LogToken(nil, _log);
                    return nil;
                }

                return NtlmProviderBase.w;
            }
            finally
            {
                _log.Fu("Finished getting authentication token.").Fu("\r\n");
            }
        }

        public string GetSystemUserName()
        {
            if (CanUseSystemSspi() && ((_user.Length == 0 && _password.Length == 0) || _useSspi))
            {
                return CryptoApi.D(_securityContext, _credentials);
            }

            return string.Empty;
        }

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
                    throw new CngUnavailableException(e);
                }
            }
        }

        private void EnsureServerDecryptor()
        {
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
                    throw new CngUnavailableException(e);
                }
            }
        }

        public byte[] ProcessMessage(byte[] message, int padding, bool[] messageEncrypted)
        {
            if (CanUseSystemSspi() && _useSspi)
            {
                bool messageConfirmedEncrypted = false;
                byte[] realMessage = CryptoApi.M(_securityContext, message, padding, ref messageConfirmedEncrypted);
                messageEncrypted[0] = messageConfirmedEncrypted;
                return realMessage;
            }
            else
            {
                byte[] checksum = PacketUtil.J(message, 0, 16);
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
                        cipher.TransformBlock(message, checksum.Length, realMessage.Length, realMessage, 0);
                        messageEncrypted[0] = true;

                        // The signature (MS-NLMP 3.4.4) is checked against this side's sequence number;
                        // its encrypted part runs through the same cipher, keeping it in step for the next message.
                        byte[] seqNum = BitConverter.GetBytes(_receivedSequenceNumber++);
                        byte[] signingKey = _server ? _clientSigningKey : _serverSigningKey;
                        byte[] expected = null;
                        if (signingKey != null)
                        {
                            expected = PacketUtil.J(HmacMd5Hash(PacketUtil.iN(seqNum, realMessage), signingKey), 0, 8);
                            if ((_negotiationFlags & 0x40000000) == 0x40000000)
                            {
                                cipher.TransformBlock(expected, 0, 8, expected, 0);
                            }
                        }
                        else
                        {
                            cipher.TransformBlock(message, 4, 12, checksum, 4);
                            expected = PacketUtil.iN(PacketUtil.J(checksum, 4, 4), Crc32(realMessage));
                        }

                        if (!PacketUtil.BytesEqual(checksum, PacketUtil.iN(PacketUtil.iN(new byte[] { 1, 0, 0, 0 }, expected), seqNum)))
                        {
                            throw new CngUnavailableException(0, "Invalid message signature.");
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new CngUnavailableException(e);
                }

                return realMessage;
            }
        }

        public void SetAuthComplete(bool value)
        {
            _authComplete = value;
        }
        public bool IsAuthComplete()
        {
            return _authComplete;
        }

        public void SetSessionKeyRequested(bool value)
        {
            _sessionKeyRequested = value;
        }
        public bool IsSessionKeyRequested()
        {
            return _sessionKeyRequested;
        }

        private static void WriteVersion(NtlmMessage buffer)
        {
            buffer.oF(VersionMajor);
            buffer.oF(VersionMinor);
            buffer.ot(VersionBuild);
            buffer.Z(new byte[3]);
            buffer.oo(NtlmRevision);
        }

        private static void AddString(NtlmMessage buffer, string value, string charset, int buffOffset, int[] negFlags, int flag)
        {
            AddString2(buffer, GetBytes(value, charset), buffOffset, negFlags, flag);
        }

        private static void AddString2(NtlmMessage buffer, byte[] value, int buffOffset, int[] negFlags, int flag)
        {
            if (value.Length > 0)
            {
                AddString3(buffer, value, buffOffset);
                negFlags[0] |= flag;
            }
        }

        private static void AddString(NtlmMessage buffer, string value, string charset, int buffOffset)
        {
            AddString3(buffer, GetBytes(value, charset), buffOffset);
        }

        private static void AddString3(NtlmMessage buffer, byte[] bytes, int buffOffset)
        {
            if (bytes.Length > 0)
            {
                buffer.k(buffOffset, bytes.Length);
                buffer.k(buffOffset + 2, bytes.Length);
                buffer.S(buffOffset + 4, (long)buffer.w());
                buffer.Z(bytes);
            }
        }

        private byte[] CreateNegotiateMessage()
        {
            NtlmMessage bufferToServer = new NtlmBuffer();
            bufferToServer.on(String.Empty);
            bufferToServer.oX(1);
            bufferToServer.oX(0);
            bufferToServer.oy(0L);
            bufferToServer.oy(0L);

            _stringsCharset = "ASCII";
            string local = String.Empty;
            try
            {
                local = AddressResolver.a();
            }
            catch (Exception)
            {
            }

            if (_server)
            {
                _host = local;
            }
            else if (_workstation.Length == 0)
            {
                _workstation = GetNetBiosName(local);
            }

            WriteVersion(bufferToServer);

            int[] negFlags = { (int)Negotiate56 | 0x20000000 | 0x2000000 | 0x80000 | 0x8000 | 0x200 | 0x4 | 0x2 | 0x1 };
            if (IsSessionKeyRequested())
            {
                negFlags[0] |= 0x10 | 0x20 | 0x40000000;
            }

            _negotiationFlags = negFlags[0];

            AddString(bufferToServer, _domain, _stringsCharset, 16, negFlags, 4096);
            AddString(bufferToServer, _workstation, _stringsCharset, 24, negFlags, 8192);
            bufferToServer.S(12, (long)negFlags[0]);

            byte[] messageToServer = bufferToServer.g();
            return messageToServer;
        }

        private byte[] CreateAuthenticateMessage(byte[] messageFromServer)
        {
            NtlmMessage messageFromServerBuffer = new NtlmBuffer(messageFromServer);

            /* verify the validity of the supplied NTLM token. */

            if (!messageFromServerBuffer.J().Equals("NTLMSSP"))
            {
                throw new CngUnavailableException(0, "Could not process server's NTLM authentication token: invalid signature.");
            }

            if (messageFromServerBuffer.N() != 2)
            {
                throw new CngUnavailableException(0, "Could not process server's NTLM authentication token: invalid message type.");
            }

            int remoteLen = messageFromServerBuffer.q();
            messageFromServerBuffer.q();
            int remoteOffset = messageFromServerBuffer.N();
            string remote = String.Empty;

            int negBuffer = messageFromServerBuffer.N();
            _negotiationFlags = negBuffer;

            if ((negBuffer & 1) == 1)
            {
                _negotiationFlags &= ~2;
                _stringsCharset = "utf-16";
            }
            else if ((negBuffer & 2) != 2)
            {
                throw new CngUnavailableException(0, "Could not process server's NTLM authentication token: no charset negotiated.");
            }

            if ((negBuffer & 0x80000) != 0x80000 && (negBuffer & 512) != 512)
            {
                throw new CngUnavailableException(0, "Could not process server's NTLM authentication token: no NTLM version negotiated.");
            }

            if ((negBuffer & 0x80000) != 0x80000)
            {
                _negotiationFlags &= ~0x80000;
            }

            if ((negBuffer & 4) == 4)
            {
                byte[] remoteRaw = messageFromServerBuffer.w(remoteOffset, remoteLen);
                remote = ConvertToString(remoteRaw, _stringsCharset);
                _negotiationFlags |= 0x800000;
            }

            byte[] serverChallenge = messageFromServerBuffer.oI(8);

            messageFromServerBuffer.oI(8);

            NtlmMessage serverContextBuffer_local = null;
            ObjectList targetInfoList = new ObjectList();
            if ((negBuffer & 0x800000) == 0x800000)
            {
                int targetInfoLen = messageFromServerBuffer.q();
                messageFromServerBuffer.q();
                int targetInfoOffset = messageFromServerBuffer.N();
                serverContextBuffer_local = new NtlmBuffer(messageFromServerBuffer.w(targetInfoOffset, targetInfoLen));
                AvPair targetName = new AvPair(serverContextBuffer_local);
                while (targetName.m != 0)
                {
                    targetInfoList.Add(targetName);
                    targetName = new AvPair(serverContextBuffer_local);
                }
            }

            if ((negBuffer & 0x2000000) == 0x2000000)
            {
                messageFromServerBuffer.R();
                messageFromServerBuffer.R();
                messageFromServerBuffer.q();
                messageFromServerBuffer.oI(3);
                messageFromServerBuffer.R();
            }

            NtlmMessage messageData = new NtlmBuffer();
            messageData.on(String.Empty);
            messageData.oX(3);
            messageData.oy(0L);
            messageData.oy(0L);
            messageData.oy(0L);
            messageData.oy(0L);
            messageData.oy(0L);
            messageData.oy(0L);
            messageData.oX(_negotiationFlags);

            WriteVersion(messageData);

            byte[] hash = GetNtHash();

            byte[] ntlm = null, lm = null;
            byte[] encryptedSessionKey = NtlmProviderBase.w;
            byte[] sessionKey = null;

            /* Determine the appropriate response keys to return to the server. */
            if (IsAuthComplete())
            {
                byte[] clientChallenge = CryptoHelpers.GenerateRandomBytes(8);
                byte[] ntlmV2Hash = HmacMd5Hash(GetBytes(_user.ToUpper(CultureInfo.InvariantCulture) + _domain, "utf-16"), hash);
                if ((_negotiationFlags & 0x800000) == 0x800000)
                {
                    lm = new byte[0];
                }
                else
                {
                    lm = ComputeNtlmV2Response(ntlmV2Hash, clientChallenge, serverChallenge);
                }

                byte[] targetInfoBlob = GetChannelBindingHash();
                if (targetInfoBlob != null)
                {
                    targetInfoList.Add(new AvPair(10, targetInfoBlob));
                }

                targetInfoList.Add(new AvPair());
                byte[] blob = CreateBlob(targetInfoList, clientChallenge);
                ntlm = ComputeNtlmV2Response(ntlmV2Hash, blob, serverChallenge);

                /* If we're using extended Ntlmssp, we may also be using session key security.
                 * Generate the session keys and apply them as they are supposed to be.
                 */
                if ((_negotiationFlags & 48) != 0)
                {
                    byte[] tmp = HmacMd5Hash(PacketUtil.iN(serverChallenge, blob), ntlmV2Hash);
                    tmp = HmacMd5Hash(tmp, ntlmV2Hash);
                    sessionKey = tmp;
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
                    byte[] lmResp = CryptoHelpers.GenerateRandomBytes(8);
                    NtlmMessage blobBuffer = new NtlmBuffer();
                    blobBuffer.Z(serverChallenge);
                    blobBuffer.Z(lmResp);
                    ntlm = ComputeDesResponse(hash, Md5(blobBuffer.g()));
                    lm = new byte[24];
                    SystemClock.U(lmResp, 0, lm, 0, 8);

                    for (int i = 8; i < 24; i++)
                    {
                        lm[i] = 0;
                    }
                }
                else
                {
                    ntlm = ComputeDesResponse(hash, serverChallenge);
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

                if ((_negotiationFlags & 48) != 0)
                {
                    byte[] userKey = Md4Hash(hash);
                    if ((_negotiationFlags & 0x80000) == 0x80000)
                    {
                        byte[] newKey = HmacMd5Hash(PacketUtil.iN(serverChallenge, PacketUtil.J(lm, 0, 8)), userKey);
                        sessionKey = CryptoHelpers.GenerateRandomBytes(16);
                        encryptedSessionKey = Rc4Encrypt(newKey, sessionKey, 0, sessionKey.Length);
                    }
                    else
                    {
                        sessionKey = GetKeyExchangeKey(userKey, lm, serverChallenge);
                    }
                }
            }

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

            AddString(messageData, _domain, _stringsCharset, 28);
            AddString(messageData, _user, _stringsCharset, 36);
            AddString(messageData, _workstation, _stringsCharset, 44);

            AddString3(messageData, lm, 12);
            AddString3(messageData, ntlm, 20);
            AddString3(messageData, encryptedSessionKey, 52);

            byte[] messageToServer = messageData.g();
            return messageToServer;
        }

        private byte[] GetChannelBindingHash()
        {
            if (_serverCertificate == null)
            {
                return null;
            }

            byte[] authValues = null;
            try
            {
                HashAlgorithm md = CryptoHelpers.CreateHashAlgorithm("sha256");
                md.Initialize();
                authValues = md.ComputeHash(_serverCertificate.ll());
            }
            catch (CryptographicException e)
            {
                throw new CngUnavailableException(e);
            }

            byte[] prefix = PacketUtil.uD("tls-server-end-point:");

            byte[] cb = new byte[prefix.Length + authValues.Length];
            SystemClock.U(prefix, 0, cb, 0, prefix.Length);
            SystemClock.U(authValues, 0, cb, prefix.Length, authValues.Length);

            ChannelBindingsBlob tls = new ChannelBindingsBlob();
            tls.L = cb;
            byte[] @out = Md5(tls.i());
            return @out;
        }

        private static byte[] CreateBlob(ObjectList targetInfoList, byte[] clientChallenge)
        {
            NtlmBuffer outShellBuffer = new NtlmBuffer();
            outShellBuffer.oo(1);
            outShellBuffer.oo(1);
            outShellBuffer.oo(0);
            outShellBuffer.oo(0);
            outShellBuffer.oX(0);
            long time = SystemClock.L();
            time += MillisecondsFrom1601To1970;
            time *= TicksPerMillisecond;
            outShellBuffer.oy(time);
            outShellBuffer.Z(clientChallenge);
            outShellBuffer.oX(0);
            if (targetInfoList != null)
            {
                for (int i = 0; i < targetInfoList.Count; i++)
                {
                    AvPair item = (AvPair)targetInfoList[i];
                    outShellBuffer.Z(item.N());
                }
            }

            outShellBuffer.oX(0);
            byte[] ret = outShellBuffer.U();
            return ret;
        }

        private static byte[] GetBytes(string value, string charset)
        {
            try
            {
                return System.Text.Encoding.GetEncoding(charset).GetBytes(value);
            }
            catch (System.Exception e)
            {
                throw new CngUnavailableException(e, 0, "Could not get bytes for charset \"" + charset + "\".");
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
                throw new CngUnavailableException(e, 0, "Could not get string for charset \"" + charset + "\".");
            }
        }

        private byte[] GetKeyExchangeKey(byte[] sessionBaseKey, byte[] lmResponse, byte[] serverChallenge)
        {
            byte[] ntlm = null;
            byte[] lmHash = GetLmHash(_password);

            if ((_negotiationFlags & 0x80) == 0x80)
            {
                byte[] tmp = PacketUtil.J(lmHash, 0, 7);
                byte[] k = PacketUtil.J(lmResponse, 0, 8);
                byte[] response1 = new byte[8];
                Transform(tmp, k, response1, 0);
                byte[] response2 = new byte[8];
                Transform(PacketUtil.iN(tmp, new byte[] { 0xbd, 0xbd, 0xbd, 0xbd }), k, response2, 0);

                ntlm = PacketUtil.iN(response1, response2);
            }
            else if ((_negotiationFlags & 0x400000) == 0x400000)
            {
                byte[] tmp = PacketUtil.J(lmHash, 0, 7);
                ntlm = PacketUtil.iN(tmp, new byte[8]);
            }
            else
            {
                ntlm = sessionBaseKey;
            }

            return ntlm;
        }

        private byte[] GetSigningKey(byte[] sessionKey, string direction)
        {
            if (sessionKey == null)
            {
                return null;
            }

            byte[] key = null;
            if ((_negotiationFlags & 0x80000) == 0x80000)
            {
                if (direction.ToUpper(CultureInfo.InvariantCulture).Equals("CLIENT"))
                {
                    key = Md5(PacketUtil.iN(sessionKey, PacketUtil.uF(ClientSigningKeyMagic)));
                }
                else
                {
                    key = Md5(PacketUtil.iN(sessionKey, PacketUtil.uF(serverSigningKeyMagic)));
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
                    if ((_negotiationFlags & 0x20000000) == 0x20000000)
                    {
                        k = sessionKey;
                    }
                    else if ((_negotiationFlags & Negotiate56) == Negotiate56)
                    {
                        k = PacketUtil.J(sessionKey, 0, 7);
                    }
                    else
                    {
                        k = PacketUtil.J(sessionKey, 0, 5);
                    }

                    if (direction.ToUpper(CultureInfo.InvariantCulture).Equals("CLIENT"))
                    {
                        k = Md5(PacketUtil.iN(k, PacketUtil.uF(ClientSealingKeyMagic)));
                    }
                    else
                    {
                        k = Md5(PacketUtil.iN(k, PacketUtil.uF(serverSealingKeyMagic)));
                    }
                }
                else
                {
                    if ((_negotiationFlags & Negotiate56) == Negotiate56)
                    {
                        k = PacketUtil.J(sessionKey, 0, 8);
                        k[k.Length - 1] = 0xa0;
                    }
                    else
                    {
                        k = PacketUtil.J(sessionKey, 0, 8);
                        k[5] = 0xe5;
                        k[6] = 0x38;
                        k[7] = 0xb0;
                    }
                }

                return k;
            }
        }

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
                throw new CngUnavailableException(e, 0, "Could not create MD4 hash.");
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
                throw new CngUnavailableException(e, 0, "Could not create MD5 hash.");
            }
        }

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
                throw new CngUnavailableException(e);
            }
        }

        private static byte[] SetParity(byte[] key)
        {
            byte[] parityKey = new byte[8];
            parityKey[0] = (byte)(key[0] & 0xfe);
            parityKey[1] = (byte)(((key[0] << 7) | ((key[1] & 0xff) >> 1)) & 0xfe);
            parityKey[2] = (byte)(((key[1] << 6) | ((key[2] & 0xff) >> 2)) & 0xfe);
            parityKey[3] = (byte)(((key[2] << 5) | ((key[3] & 0xff) >> 3)) & 0xfe);
            parityKey[4] = (byte)(((key[3] << 4) | ((key[4] & 0xff) >> 4)) & 0xfe);
            parityKey[5] = (byte)(((key[4] << 3) | ((key[5] & 0xff) >> 5)) & 0xfe);
            parityKey[6] = (byte)(((key[5] << 2) | ((key[6] & 0xff) >> 6)) & 0xfe);
            parityKey[7] = (byte)((key[6] << 1) & 0xfe);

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

        private static void Transform(byte[] key, byte[] src, byte[] dest, int offset)
        {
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
                    throw new CngUnavailableException(e, 0, "Could not DES-encrypt data.");
                }
            }
        }

        private static byte[] ComputeDesResponse(byte[] key, byte[] data)
        {
            byte[] ret = new byte[24];
            byte[] first = PacketUtil.J(key, 0, 7);
            byte[] second = PacketUtil.J(key, 7, 7);
            byte[] third = new byte[] { key[14], key[15], 0, 0, 0, 0, 0 };
            Transform(SetParity(first), data, ret, 0);
            Transform(SetParity(second), data, ret, 8);
            Transform(SetParity(third), data, ret, 16);
            return ret;
        }

        private static string GetNetBiosName(string hostname)
        {
            string retval = hostname.ToUpper(CultureInfo.InvariantCulture);
            return retval;
        }

        private byte[] GetNtHash()
        {
            byte[] hash = Md4Hash(GetBytes(_password, "utf-16"));
            return hash;
        }

        private static byte[] GetLmHash(string password)
        {
            byte[] pwd = GetBytes(password.ToUpper(CultureInfo.InvariantCulture), "US-ASCII");
            byte[] low = new byte[7];
            byte[] high = new byte[7];
            int i = 0;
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

        private static byte[] HmacMd5Hash(byte[] data, byte[] key)
        {
            if (ConnectionBase.ar)
            {
                throw new CngUnavailableException("NTLMv2 is not supported in FIPS compliance mode.");
            }

            byte[] hash = null;
            try
            {
                HmacMd5 md = new HmacMd5(key);
                hash = md.ComputeHash(data);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new CngUnavailableException(e);
            }

            return hash;
        }

        private static byte[] ComputeNtlmV2Response(byte[] ntlmV2Hash, byte[] value, byte[] serverChallenge)
        {
            byte[] buff = new byte[serverChallenge.Length + value.Length];
            SystemClock.U(serverChallenge, 0, buff, 0, serverChallenge.Length);
            SystemClock.U(value, 0, buff, serverChallenge.Length, value.Length);
            byte[] inner = HmacMd5Hash(buff, ntlmV2Hash);
            byte[] tmpbuff = new byte[inner.Length + value.Length];
            SystemClock.U(inner, 0, tmpbuff, 0, inner.Length);
            SystemClock.U(value, 0, tmpbuff, inner.Length, value.Length);
            byte[] retval = tmpbuff;
            return retval;
        }

        private static string ToHexString(byte[] bin)
        {
            if (bin == null || bin.Length == 0)
            {
                return string.Empty;
            }

            return PacketUtil.ua(PacketUtil.i(bin, false));
        }

        internal static void LogToken(byte[] inMess, CharBuffer log)
        {
            if (log == null)
            {
                return;
            }

            if (inMess == null || inMess.Length == 0)
            {
                log.Fu("Token is empty.").Fu("\r\n");
                return;
            }

            if (ByteBuffer.J(inMess, PacketUtil.uF("NTLMSSP\0")))
            {
                log.Fu("Found NTLM token:").Fu("\r\n");
                log.Fu("\tLength: ").Fu((object)inMess.Length).Fu("\r\n");
                try
                {
                    NtlmMessage buffer = new NtlmBuffer(inMess);
                    string sig = buffer.J();
                    int type = buffer.N();
                    log.Fu("\tNTLMSSP Signature: " + sig).Fu("\r\n");
                    if (type == 2)
                    {
                        log.Fu("\tNTLM Message Type: Challenge").Fu("\r\n");
                        int targetNameLen = buffer.q();
                        int targetNameMaxLen = buffer.q();
                        int targetNameOffset = buffer.N();
                        int negBuffer = buffer.N();
                        log.Fu("\tFlags: ").Fu(PacketUtil.ux(negBuffer)).Fu("\r\n");
                        string charset = "ASCII";
                        if ((negBuffer & 1) == 1)
                        {
                            charset = "utf-16";
                        }

                        LogStringField("Target Name", buffer, targetNameOffset, targetNameLen, targetNameMaxLen, charset, log);
                        byte[] challenge = buffer.oI(8);
                        log.Fu("\tChallenge: ").Fu(PacketUtil.ua(HexEncoder.J(challenge, true))).Fu("\r\n");

                        if ((negBuffer & 0x4000) == 0x4000)
                        {
                            byte[] serverContext = buffer.oI(8);
                            log.Fu("\tReserved: ").Fu(PacketUtil.ua(HexEncoder.J(serverContext, true))).Fu("\r\n");
                        }

                        if ((negBuffer & 0x800000) == 0x800000)
                        {
                            int targetInfoLen = buffer.q();
                            int targetInfoMaxLen = buffer.q();
                            int targetInfoOffset = buffer.N();
                            if (targetInfoLen > 0)
                            {
                                byte[] targetInfoRaw = buffer.w(targetInfoOffset, targetInfoLen < targetInfoMaxLen ? targetInfoLen : targetInfoMaxLen);
                                log.Fu("\tTarget Information: ");
                                NtlmMessage targetInfoBuffer = new NtlmBuffer(targetInfoRaw);
                                AvPair item = new AvPair(targetInfoBuffer);
                                while (item.m != 0)
                                {
                                    log.Fu("Type: ");
                                    switch (item.m)
                                    {
                                        case 1:
                                            log.Fu("1 (Server name)");
                                            break;

                                        case 2:
                                            log.Fu("2 (Domain name)");
                                            break;

                                        case 3:
                                            log.Fu("3 (DNS server name)");
                                            break;

                                        case 4:
                                            log.Fu("4 (DNS domain name)");
                                            break;

                                        case 7:
                                            log.Fu("7 (Timestamp)");
                                            break;

                                        default:
                                            log.Fu((object)item.m);
                                            break;
                                    }

                                    string subItemValue = PacketUtil.iV(item.U, "utf-16");
                                    if (item.m == 7)
                                    {
                                        NtlmMessage itemBuffer = new NtlmBuffer(item.N());
                                        itemBuffer.oI(4);
                                        long time = itemBuffer.ws() / TicksPerMillisecond;
                                        time -= MillisecondsFrom1601To1970;
                                        FileTimeValue date = new FileTimeValue(time);
                                        subItemValue = date.ToString();
                                    }

                                    log.Fu(", Data: ").Fu(subItemValue);
                                    log.Fu("\t");
                                    item = new AvPair(targetInfoBuffer);
                                }

                                log.Fu("\r\n");
                            }
                        }

                        if ((negBuffer & 0x2000000) == 0x2000000)
                        {
                            LogVersion(buffer, log);
                        }
                    }
                    else if (type == 1)
                    {
                        log.Fu("\tNTLM Message Type: Negotiate").Fu("\r\n");

                        int localFlags = buffer.N();
                        log.Fu("\tFlags: ").Fu(PacketUtil.ux(localFlags)).Fu("\r\n");

                        if (buffer.w() > 16)
                        {
                            /* read domain information from the header */
                            int len = buffer.q();
                            int maxlen = buffer.q();
                            int offset = buffer.N();
                            int prevoffset = offset;

                            int lenWork = buffer.q();
                            int maxlenWork = buffer.q();
                            int offsetWork = buffer.N();
                            if (prevoffset > offsetWork)
                            {
                                prevoffset = offsetWork;
                            }

                            if (buffer.D() < prevoffset || (prevoffset <= 0 && buffer.P() > 0))
                            {
                                LogVersion(buffer, log);
                            }

                            LogStringField("Supplied Domain", buffer, offset, len, maxlen, "ASCII", log);
                            LogStringField("Supplied Workstation", buffer, offsetWork, lenWork, maxlenWork, "ASCII", log);
                        }
                    }
                    else if (type == 3)
                    {
                        log.Fu("\tNTLM Message Type: Authenticate").Fu("\r\n");
                        int lenLm = buffer.q();
                        int maxlenLm = buffer.q();
                        int offsetLm = buffer.N();
                        int prevoffset = offsetLm;

                        int lenNtlm = buffer.q();
                        int maxlenNtlm = buffer.q();
                        int offsetNtlm = buffer.N();
                        if (prevoffset > offsetNtlm)
                        {
                            prevoffset = offsetNtlm;
                        }

                        int len = buffer.q();
                        int maxlen = buffer.q();
                        int offset = buffer.N();
                        if (prevoffset > offset)
                        {
                            prevoffset = offset;
                        }

                        int lenUser = buffer.q();
                        int maxlenUser = buffer.q();
                        int offsetUser = buffer.N();
                        if (prevoffset > offsetUser)
                        {
                            prevoffset = offsetUser;
                        }

                        int lenWork = buffer.q();
                        int maxlenWork = buffer.q();
                        int offsetWork = buffer.N();
                        if (prevoffset > offsetWork)
                        {
                            prevoffset = offsetWork;
                        }

                        int lenSession = 0;
                        int maxlenSession = 0;
                        int offsetSession = 0;
                        int negBuffer = 0;

                        if (buffer.D() < prevoffset || (prevoffset <= 0 && buffer.P() > 0))
                        {
                            lenSession = buffer.q();
                            maxlenSession = buffer.q();
                            offsetSession = buffer.N();
                            negBuffer = buffer.N();
                            log.Fu("\tFlags: ").Fu(PacketUtil.ux(negBuffer)).Fu("\r\n");
                            if (buffer.D() < prevoffset || (prevoffset <= 0 && buffer.P() > 0))
                            {
                                LogVersion(buffer, log);
                            }
                        }

                        string charset = "ASCII";
                        if ((negBuffer & 1) == 1)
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
                    log.Fu("Log token error: " + CngUnavailableException.L(e)).Fu("\r\n");
                }
            }
            else if ((inMess[0] & 0x60) == 0x60)
            {
                log.Fu("Found GSS-API token:").Fu("\r\n");
                try
                {
                    BerCodec asn1 = new BerCodec(inMess);
                    asn1.TrimToContent();
                    string oid = asn1.ReadOidString();
                    log.Fu("\tOID: ").Fu(oid).Fu("\r\n");
                    if (oid != null && oid.Equals("1.3.6.1.5.5.2"))
                    {
                        log.Fu("\tFound SPNEGO token. ");
                        asn1 = asn1.ReadNestedReader();
                        if (asn1.GetTag() == 160)
                        {
                            log.Fu("Init token (NegTokenInit):").Fu("\r\n");
                            asn1 = asn1.ReadNestedReader();
                            while (!asn1.IsExhausted())
                            {
                                BerCodec sub = asn1.ReadNestedReader();
                                if (sub.GetTag() == 160)
                                {
                                    log.Fu("\t\tFound mech types: ").Fu("\r\n");
                                    sub = sub.ReadNestedReader();
                                    while (!sub.IsExhausted())
                                    {
                                        log.Fu("\t\t\t").Fu(sub.ReadOidString()).Fu("\r\n");
                                    }
                                }
                                else if (sub.GetTag() == 162)
                                {
                                    byte[] mechData = sub.ReadValueBytes();
                                    log.Fu("\t\tFound mech token, length is ").Fu((object)mechData.Length).Fu(".");
                                    if (mechData.Length > 0 && (mechData[0] & 0x60) == 0x60)
                                    {
                                        BerCodec subAsn = new BerCodec(mechData);
                                        subAsn.TrimToContent();
                                        string subMech = subAsn.ReadOidString();
                                        if (subMech != null && subMech.Equals("1.2.840.113554.1.2.2"))
                                        {
                                            log.Fu(" Kerberos ");
                                            int tokenId = subAsn.ReadByte();
                                            subAsn.ReadByte();
                                            if (tokenId == 1)
                                            {
                                                log.Fu("KRB_AP_REQ token:").Fu("\r\n");
                                                LogKerberosToken(subAsn, log, "\t\t\t");
                                            }
                                            else if (tokenId == 2)
                                            {
                                                log.Fu("KRB_AP_REP token:").Fu("\r\n");
                                                LogKerberosToken(subAsn, log, "\t\t\t");
                                            }
                                            else if (tokenId == 3)
                                            {
                                                log.Fu("KRB_ERROR token:").Fu("\r\n");
                                                LogKerberosToken(subAsn, log, "\t\t\t");
                                            }
                                            else
                                            {
                                                log.Fu("Unknown type(").Fu((object)tokenId).Fu(")").Fu("\r\n");
                                            }
                                        }
                                        else
                                        {
                                            log.Fu("\t\tUnknown mech token, OID is ").Fu(subMech).Fu("\r\n");
                                        }
                                    }
                                    else
                                    {
                                        log.Fu("\r\n");
                                    }
                                }
                            }
                        }
                        else if (asn1.GetTag() == 161)
                        {
                            log.Fu("Response token (NegTokenTarg).").Fu("\r\n");
                        }
                        else
                        {
                            log.Fu("Unknown token type (").Fu((object)asn1.GetTag()).Fu(").").Fu("\r\n");
                        }
                    }
                    else
                    {
                        log.Fu("Unknown token OID.");
                    }
                }
                catch (System.Exception e)
                {
                    log.Fu("Log token error: " + CngUnavailableException.L(e)).Fu("\r\n");
                }
            }
            else
            {
                log.Fu("Unknown token type.").Fu("\r\n");
            }

            log.Fu("\tRaw Data: ").Fu(ToHexString(inMess)).Fu("\r\n");
        }

        private static void LogVersion(NtlmMessage buffer, CharBuffer log)
        {
            log.Fu("\tOS Version: Version ");
            log.Fu(buffer.R());
            log.Fu('.');
            log.Fu(buffer.R());
            log.Fu(" (Build ");
            log.Fu((object)buffer.q());
            log.Fu("); ");

            buffer.oI(3);
            log.Fu("NTLM Current Revision ");
            log.Fu(buffer.R()).Fu("\r\n");
        }

        private static void LogStringField(string name, NtlmMessage responseBuffer, int offset, int len, int maxLength, string charset, CharBuffer log)
        {
            if (len > 0)
            {
                byte[] data = responseBuffer.w(offset, len < maxLength ? len : maxLength);
                log.Fu("\t" + name + ": ").Fu(ConvertToString(data, charset)).Fu("\r\n");
            }
        }

        private static void LogBytesField(string name, NtlmMessage responseBuffer, int offset, int len, int maxLength, CharBuffer log)
        {
            if (len > 0)
            {
                byte[] data = responseBuffer.w(offset, len < maxLength ? len : maxLength);
                log.Fu("\t" + name + ": ").Fu(PacketUtil.ua(PacketUtil.y(8, data, true))).Fu("\r\n");
            }
        }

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
            log.Fu(indent).Fu("Pvno : ").Fu((object)num.ReadInteger()).Fu("\r\n");
            num = asn1.ReadNestedReader();
            int ptype = num.ReadInteger();
            log.Fu(indent).Fu("NSG Type : ");
            if (ptype == 14)
            {
                log.Fu("AP-REQ (14)").Fu("\r\n");
                num = asn1.ReadNestedReader();
                log.Fu(indent).Fu("APOptions: ");
                byte[] apOption = num.ReadValueBytes();
                if (apOption != null && apOption.Length >= 4)
                {
                    log.Fu("use-session-key(").Fu((apOption[apOption.Length - 4] & 0x40) == 0x40 ? "1" : "0").Fu(") ");
                    log.Fu("mutual-required(").Fu((apOption[apOption.Length - 4] & 0x20) == 0x20 ? "1" : "0").Fu(") ");
                    log.Fu(PacketUtil.ua(PacketUtil.y(8, apOption, true))).Fu("\r\n");
                }
                else
                {
                    log.Fu("Unknown").Fu("\r\n");
                }

                num = asn1.ReadNestedReader();
                BerCodec ticket = num.ReadNestedReader();
                ticket.TrimToContent();

                num = ticket.ReadNestedReader();
                log.Fu(indent).Fu("Ticket: ").Fu("\r\n");
                log.Fu(indent).Fu("\tTkt-vno: ").Fu((object)num.ReadInteger()).Fu("\r\n");
                num = ticket.ReadNestedReader();
                log.Fu(indent).Fu("\tRealm: ").Fu(PacketUtil.uY(num.ReadValueBytes())).Fu("\r\n");

                num = ticket.ReadNestedReader();
                num.TrimToContent();
                log.Fu(indent).Fu("\tPrincipal Name: type(").Fu((object)num.ReadNestedReader().ReadInteger()).Fu(")").Fu("\r\n");
                num = num.ReadNestedReader();
                num.TrimToContent();
                while (!num.IsExhausted())
                {
                    log.Fu(indent).Fu("\t\tName: ").Fu(PacketUtil.uY(num.ReadValueBytes())).Fu("\r\n");
                }

                num = asn1.ReadNestedReader();

                num = num.ReadNestedReader();
                num.TrimToContent();
                log.Fu(indent).Fu("Authenticator Encryption Type: ").Fu((object)num.ReadInteger()).Fu("\r\n");
            }
            else if (ptype == 30)
            {
                log.Fu("KRB-ERROR (30)").Fu("\r\n");
            }
            else
            {
                log.Fu("Unknown (").Fu((object)ptype).Fu(")").Fu("\r\n");
            }
        }

        private static string ClientSigningKeyMagic = "session key to client-to-server signing key magic constant\0";
        private static string ClientSealingKeyMagic = "session key to client-to-server sealing key magic constant\0";
        private static string serverSigningKeyMagic = "session key to server-to-client signing key magic constant\0";
        private static string serverSealingKeyMagic = "session key to server-to-client sealing key magic constant\0";
        private static uint Negotiate56 = 0x80000000;
        private static byte VersionMajor = 0;
        private static byte VersionMinor = 0;
        private static int VersionBuild = 0;
        private static int NtlmRevision = 15;
        private static byte[] MagicKs = { (byte)'K', (byte)'G', (byte)'S', (byte)'!', (byte)'@', (byte)'#', (byte)'$', (byte)'%' };
        private static byte[] _kerberosOid = { 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x12, 0x01, 0x02, 0x02 };
    }
}
