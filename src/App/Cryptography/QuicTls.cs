// The TLS 1.3 client handshake QUIC carries in CRYPTO frames (RFC 8446, RFC 9001): ClientHello with the
// quic_transport_parameters extension, ServerHello, EncryptedExtensions, Certificate, CertificateVerify, Finished;
// the key schedule, the Initial, Handshake and 1-RTT packet keys and the Retry integrity tag.
// TLS_AES_128_GCM_SHA256 with X25519; AES-GCM, X25519 and the signature checks come from BouncyCastle.
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tls.Crypto;
using Org.BouncyCastle.Tls.Crypto.Impl.BC;

namespace App.Cryptography {
	/// <summary>HKDF over SHA-256 (RFC 5869) and TLS 1.3's HKDF-Expand-Label, from BouncyCastle's TLS crypto.</summary>
	static class QuicHkdf {
		/// <summary>
		/// One BouncyCastle TLS crypto instance is shared by every call; each call wraps its byte
		/// arrays in fresh secrets and extracts the raw bytes back out.
		/// </summary>
		static readonly BcTlsCrypto Crypto = new BcTlsCrypto();
		internal static byte[] Extract(byte[] salt, byte[] key) {
			// HKDF-Extract with salt as the salt and key as the input keying material; the result
			// is 32 bytes, the SHA-256 length.
			return Crypto.CreateSecret(salt).HkdfExtract(CryptoHashAlgorithm.sha256, Crypto.CreateSecret(key)).Extract();
		}
		internal static byte[] ExpandLabel(byte[] secret, string label, byte[] context, int length) {
			// TLS 1.3 HKDF-Expand-Label: the label gets the "tls13 " prefix inside the library,
			// and context is usually a transcript hash or the empty array.
			return TlsCryptoUtilities.HkdfExpandLabel(Crypto.CreateSecret(secret), CryptoHashAlgorithm.sha256, label, context, length).Extract();
		}
		internal static byte[] Hash(byte[] data) {
			using (SHA256 sha = SHA256.Create())
				return sha.ComputeHash(data);
		}
		internal static byte[] Gcm(bool encrypt, byte[] key, byte[] nonce, byte[] aad, byte[] input) {
			// AES-GCM with a 128-bit tag, so sealing returns the input plus 16 bytes and opening
			// returns the input minus 16 bytes.
			GcmBlockCipher gcm = new GcmBlockCipher(AesUtilities.CreateEngine());
			gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce, aad));
			byte[] output = new byte[gcm.GetOutputSize(input.Length)];
			try {
				int length = gcm.ProcessBytes(input, 0, input.Length, output, 0);
				gcm.DoFinal(output, length);
			} catch (InvalidCipherTextException) {
				// A tag mismatch on opening surfaces as error 1012 rather than as the BouncyCastle
				// exception.
				throw new ErrorCodeException(1012, "Packet authentication failed.");
			}
			return output;
		}
	}

	/// <summary>The AEAD key, IV and header-protection key of one direction of one packet number space.</summary>
	sealed class PacketProtection {
		/// <summary>
		/// The 16-byte AEAD key and 12-byte IV, both derived from the one traffic secret passed in.
		/// </summary>
		readonly byte[] key, iv;
		readonly ICryptoTransform headerCipher;
		/// <summary>
		/// Starts at -1 so the first packet number expected is 0.
		/// </summary>
		long largestReceived = -1;
		internal PacketProtection(byte[] secret) {
			key = QuicHkdf.ExpandLabel(secret, "quic key", ConnectionBase.EmptyBytes, 16);
			iv = QuicHkdf.ExpandLabel(secret, "quic iv", ConnectionBase.EmptyBytes, 12);
			// The header-protection key drives plain AES-ECB without padding, which encrypts
			// exactly one 16-byte sample per call.
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.Key = QuicHkdf.ExpandLabel(secret, "quic hp", ConnectionBase.EmptyBytes, 16);
			headerCipher = aes.CreateEncryptor();
		}
		byte[] Nonce(long number) {
			// The packet number is XORed big-endian into the last eight IV bytes; for number
			// 0x0102, nonce[11] ^= 0x02 and nonce[10] ^= 0x01.
			byte[] nonce = (byte[])iv.Clone();
			for (int i = 0; i < 8; i++)
				nonce[11 - i] ^= (byte)(number >> (8 * i));
			return nonce;
		}
		internal byte[] Seal(long number, byte[] header, byte[] payload) {
			return QuicHkdf.Gcm(true, key, Nonce(number), header, payload);
		}
		/// <summary>
		/// Header is the associated data and payload includes the 16-byte tag; a wrong key, nonce
		/// or header throws error 1012.
		/// </summary>
		internal byte[] Open(long number, byte[] header, byte[] payload) {
			return QuicHkdf.Gcm(false, key, Nonce(number), header, payload);
		}
		/// <summary>Applies header protection in place, or removes it when pnLength is -1 (the length then comes from the unmasked first byte); returns the packet number length.</summary>
		internal int ProtectHeader(byte[] data, int start, int pnOffset, int pnLength) {
			// The sample is the 16 bytes starting four bytes after the packet number offset, so 20
			// bytes from pnOffset must exist.
			if (pnOffset + 20 > data.Length)
				throw new ErrorCodeException(1010, "Packet too short for header protection.");
			byte[] mask = new byte[16];
			// The encryptor is one shared object per direction and space, so calls on it are
			// serialized.
			lock (headerCipher)
				headerCipher.TransformBlock(data, pnOffset + 4, 16, mask, 0);
			// Long headers (top bit set) mask the low 4 bits of the first byte and short headers
			// the low 5; for 0xc3 the mask byte is ANDed with 0x0f.
			data[start] ^= (byte)(mask[0] & ((data[start] & 0x80) != 0 ? 0x0f : 0x1f));
			if (pnLength < 0)
				pnLength = (data[start] & 3) + 1;
			for (int i = 0; i < pnLength; i++)
				data[pnOffset + i] ^= mask[1 + i];
			return pnLength;
		}
		/// <summary>The full packet number nearest to the one expected (RFC 9000 appendix A.3).</summary>
		internal long ExpandPacketNumber(long truncated, int length) {
			// The expected number is one past the largest received, and the candidate window is 2
			// to the power of 8 times the encoded length.
			long expected = largestReceived + 1, window = 1L << (8 * length), half = window / 2;
			long candidate = (expected & ~(window - 1)) | truncated;
			// Example: largestReceived 250, length 1, truncated 3: expected 251, candidate 3,
			// which is at most 251 - 128, so 259 is returned.
			if (candidate <= expected - half && candidate < (1L << 62) - window)
				return candidate + window;
			// The candidate moves down a window when it lies more than half a window above the
			// expected number and a lower value exists.
			if (candidate > expected + half && candidate >= window)
				return candidate - window;
			return candidate;
		}
		internal void Received(long number) {
			// Only raises the largest number, so a late older packet leaves the expansion base
			// unchanged.
			largestReceived = Math.Max(largestReceived, number);
		}
	}

	/// <summary>The TLS 1.3 client of a QuicConnection and the packet keys of its three spaces.</summary>
	sealed class TlsSession {
		/// <summary>
		/// Salt from which DeriveInitialKeys extracts the Initial secret.
		/// </summary>
		static readonly byte[] InitialSalt = PacketUtil.FromHex("38762cf7f55934b34d179ae6a4c80cadccbb7f0a");
		/// <summary>
		/// Fixed AES-128-GCM key and nonce used only by ComputeRetryTag.
		/// </summary>
		static readonly byte[] RetryKey = PacketUtil.FromHex("be0c690b9f66575a1d766b54e368c84e"), RetryNonce = PacketUtil.FromHex("461599d35d632bf2239825bb");
		/// <summary>
		/// A ServerHello whose random equals this value is refused as a HelloRetryRequest.
		/// </summary>
		static readonly byte[] HelloRetryRandom = PacketUtil.FromHex("cf21ad74e59a6111be1d8c021e65b891c2a211167abb8c5e079e09e2c8a8339c");
		readonly QuicConnection connection;
		string serverName;
		/// <summary>
		/// Indexed by packet number space: 0 Initial, 1 Handshake, 2 1-RTT; a slot stays null until
		/// its keys are derived.
		/// </summary>
		readonly PacketProtection[] readKeys = new PacketProtection[3], writeKeys = new PacketProtection[3];
		/// <summary>
		/// Transcript holds every handshake message of both sides in order for the key schedule;
		/// pending holds server bytes that do not yet form a whole message.
		/// </summary>
		MemoryStream transcript, pending;
		X25519PrivateKeyParameters keyShare;
		byte[] handshakeSecret, clientHandshakeSecret, serverHandshakeSecret;
		Org.BouncyCastle.X509.X509Certificate serverCertificate;
		TransportParameters peerParameters;
		Hashtable negotiated;
		/// <summary>
		/// Handshake progress: 0 before ClientHello, 1 after it, 2 to 5 after each server message
		/// in turn, 6 after the server Finished.
		/// </summary>
		int state;

		public TlsSession(QuicConnection connection) {
			this.connection = connection;
			Reset();
		}
		/// <summary>Server name sent in the server_name extension.</summary>
		internal void SetServerName(string name) {
			serverName = name;
		}
		internal Hashtable GetNegotiatedInfo() {
			return negotiated;
		}
		/// <summary>The Handshake keys are ready.</summary>
		internal bool HasHandshakeKeys() {
			// Read and write keys of a space are always set together, so checking the read side
			// suffices.
			return readKeys[1] != null;
		}
		/// <summary>The 1-RTT keys are ready.</summary>
		internal bool HasOneRttKeys() {
			return readKeys[2] != null;
		}
		internal TransportParameters GetPeerParameters() {
			return peerParameters;
		}
		/// <summary>Forgets the handshake for a new connection.</summary>
		internal void Reset() {
			// Clears all six key slots, including the Initial ones.
			Array.Clear(readKeys, 0, 3);
			Array.Clear(writeKeys, 0, 3);
			transcript = new MemoryStream();
			pending = new MemoryStream();
			peerParameters = null;
			negotiated = null;
			serverCertificate = null;
			state = 0;
		}
		internal PacketProtection Keys(int space, bool write) {
			return (write ? writeKeys : readKeys)[space];
		}
		/// <summary>Derives the Initial keys from the client's first destination connection ID.</summary>
		internal void DeriveInitialKeys(byte[] dcid) {
			// The initial secret comes from the Initial salt and the client's first destination
			// ID; this client writes with the client label and reads with the server label.
			byte[] initial = QuicHkdf.Extract(InitialSalt, dcid);
			writeKeys[0] = new PacketProtection(QuicHkdf.ExpandLabel(initial, "client in", ConnectionBase.EmptyBytes, 32));
			readKeys[0] = new PacketProtection(QuicHkdf.ExpandLabel(initial, "server in", ConnectionBase.EmptyBytes, 32));
		}
		/// <summary>The Retry integrity tag of the pseudo-packet: the original destination ID, then the Retry packet without its tag.</summary>
		internal byte[] ComputeRetryTag(byte[] originalDcid, byte[] retryWithoutTag) {
			// Sealing an empty plaintext returns only the 16-byte tag; the pseudo-packet is the
			// associated data, with the original destination ID prefixed by its one-byte length.
			return QuicHkdf.Gcm(true, RetryKey, RetryNonce, PacketUtil.Concat(Vector(1, originalDcid), retryWithoutTag), ConnectionBase.EmptyBytes);
		}

		/// <summary>The ClientHello carrying the transport parameters; it starts a new transcript.</summary>
		internal byte[] BuildClientHello(TransportParameters parameters) {
			// Reset clears the Initial keys too, so DeriveInitialKeys must run after this call for
			// them to survive.
			Reset();
			keyShare = new X25519PrivateKeyParameters(new SecureRandom());
			MemoryStream body = new MemoryStream();
			// legacy_version 0x0303, then 32 random bytes and an empty legacy session ID.
			Put(body, 0x0303, 2);
			body.Write(CryptoHelpers.GenerateRandomBytes(32), 0, 32);
			body.WriteByte(0);
			// A 2-byte cipher suite list holding only TLS_AES_128_GCM_SHA256 (0x1301), then one
			// null compression method.
			Put(body, 2, 2);
			Put(body, 0x1301, 2);
			body.WriteByte(1);
			body.WriteByte(0);
			MemoryStream extensions = new MemoryStream();
			System.Net.IPAddress literal;
			// server_name carries host names only, so an IP literal or an empty name sends no such
			// extension.
			if (!string.IsNullOrEmpty(serverName) && !System.Net.IPAddress.TryParse(serverName, out literal)) {
				byte[] name = Encoding.ASCII.GetBytes(serverName);
				Extension(extensions, 0, Vector(2, PacketUtil.Concat(new byte[] { 0 }, Vector(2, name))));
			}
			// supported_groups offers X25519 (0x001d) alone, matching the single key share below.
			Extension(extensions, 10, Vector(2, new byte[] { 0, 0x1d }));
			// signature_algorithms lists exactly the nine schemes CertificateVerify maps to a
			// verifier.
			Extension(extensions, 13, Vector(2, new byte[] { 4, 3, 8, 4, 4, 1, 5, 3, 8, 5, 5, 1, 8, 6, 6, 1, 8, 7 }));
			Extension(extensions, 16, Vector(2, Vector(1, Encoding.ASCII.GetBytes("h3"))));
			// supported_versions offers TLS 1.3 (0x0304) only.
			Extension(extensions, 43, Vector(1, new byte[] { 3, 4 }));
			// key_share: list length, group X25519, 2-byte key length, then the 32-byte public
			// key.
			Extension(extensions, 51, Vector(2, PacketUtil.Concat(new byte[] { 0, 0x1d }, Vector(2, keyShare.GeneratePublicKey().GetEncoded()))));
			// quic_transport_parameters (0x39); Extension adds the length prefix to the encoded
			// bytes.
			Extension(extensions, 0x39, parameters.Encode());
			byte[] extensionBytes = extensions.ToArray();
			Put(body, extensionBytes.Length, 2);
			body.Write(extensionBytes, 0, extensionBytes.Length);
			byte[] hello = Message(1, body.ToArray());
			// The ClientHello opens the transcript that every later hash covers.
			transcript.Write(hello, 0, hello.Length);
			state = 1;
			return hello;
		}

		/// <summary>Takes the server's CRYPTO bytes in order and handles each complete handshake message.</summary>
		internal void ReceiveCryptoData(byte[] data) {
			pending.Write(data, 0, data.Length);
			byte[] buffered = pending.ToArray();
			int offset = 0;
			// Each handshake message is a type byte plus a 3-byte length; only complete messages
			// are handled, in order.
			while (buffered.Length - offset >= 4) {
				int length = buffered[offset + 1] << 16 | buffered[offset + 2] << 8 | buffered[offset + 3];
				if (buffered.Length - offset < 4 + length)
					break;
				byte[] message = PacketUtil.SubArray(buffered, offset, 4 + length);
				offset += 4 + length;
				Handle(message);
			}
			// Unconsumed bytes are kept for the next call; with 10 bytes buffered and a first
			// message of length 4, 8 are handled and 2 kept.
			pending = new MemoryStream();
			pending.Write(buffered, offset, buffered.Length - offset);
		}

		void Handle(byte[] message) {
			int type = message[0];
			PacketBuffer body = new PacketBuffer(message);
			body.Position = 4;
			// Hash of the transcript before this message, which CertificateVerify signs over and
			// the server Finished MACs over.
			byte[] hashBefore = QuicHkdf.Hash(transcript.ToArray());
			// State times 100 plus message type picks the only message allowed next, e.g. state 1
			// with ServerHello (2) gives 102.
			switch (state * 100 + type) {
			case 102:
				ServerHello(body);
				// The ServerHello must enter the transcript before the handshake secrets are
				// derived, because their context is the hash through it.
				transcript.Write(message, 0, message.Length);
				DeriveHandshakeKeys();
				state = 2;
				return;
			case 208:
				Extensions(body, Read(body, 2));
				state = 3;
				break;
			case 311:
				Certificate(body);
				state = 4;
				break;
			case 415:
				CertificateVerify(body, hashBefore);
				state = 5;
				break;
			case 520:
				// The server Finished is added first, since the 1-RTT secrets and the client
				// Finished use the hash through it.
				transcript.Write(message, 0, message.Length);
				Finished(body, hashBefore);
				state = 6;
				return;
			default:
				// A NewSessionTicket (type 4) after the handshake is ignored; any other message
				// out of order ends the handshake.
				if (type == 4 && state == 6)
					return;
				throw new ErrorCodeException(1013, "Unexpected TLS handshake message " + type + ".");
			}
			transcript.Write(message, 0, message.Length);
		}

		void ServerHello(PacketBuffer body) {
			// Skips legacy_version; the cipher suite and key share decide the rest.
			body.Position += 2;
			byte[] random = body.ReadBytes(32);
			if (PacketUtil.BytesEqual(random, HelloRetryRandom))
				throw new ErrorCodeException(1013, "The server asked for a HelloRetryRequest, which is not supported.");
			// Skips the echoed legacy session ID by its one-byte length.
			body.ReadBytes(body.ReadByte());
			int suite = Read(body, 2);
			if (suite != 0x1301)
				throw new ErrorCodeException(1013, "The server chose an unsupported cipher suite 0x" + suite.ToString("x4") + ".");
			body.ReadByte();
			byte[] shared = null;
			// Absolute end of the extension block, so unknown extensions are skipped by their own
			// lengths.
			int end = Read(body, 2) + body.Position;
			while (body.Position < end) {
				int kind = Read(body, 2);
				int length = Read(body, 2);
				if (kind == 51) {
					// The group field is skipped; the key bytes are read as an X25519 public key
					// from offset 0.
					Read(body, 2);
					byte[] peer = body.ReadBytes(Read(body, 2));
					shared = new byte[32];
					X25519Agreement agreement = new X25519Agreement();
					agreement.Init(keyShare);
					agreement.CalculateAgreement(new X25519PublicKeyParameters(peer, 0), shared, 0);
				} else
					body.ReadBytes(length);
			}
			if (shared == null)
				throw new ErrorCodeException(1013, "The ServerHello has no key share.");
			byte[] zeros = new byte[32];
			// With no pre-shared key, the early secret is extracted from a zero salt and zero key,
			// then chained into the handshake secret via "derived".
			byte[] early = QuicHkdf.Extract(zeros, zeros);
			handshakeSecret = QuicHkdf.Extract(DeriveSecret(early, "derived", ConnectionBase.EmptyBytes), shared);
			// Only one suite and one group are offered, so the reported values are fixed once a
			// ServerHello is accepted.
			negotiated = new Hashtable();
			negotiated["SSLNegotiatedVersion"] = "TLS1.3";
			negotiated["SSLNegotiatedCipher"] = "AES";
			negotiated["SSLNegotiatedCipherSuite"] = "TLS_AES_128_GCM_SHA256";
			negotiated["SSLNegotiatedKeySize"] = "128";
			negotiated["SSLNegotiatedKeyExchange"] = "X25519";
			negotiated["SSLNegotiatedKeyExchangeSize"] = "255";
		}

		void DeriveHandshakeKeys() {
			// Context is the hash of ClientHello and ServerHello.
			byte[] hash = QuicHkdf.Hash(transcript.ToArray());
			clientHandshakeSecret = QuicHkdf.ExpandLabel(handshakeSecret, "c hs traffic", hash, 32);
			serverHandshakeSecret = QuicHkdf.ExpandLabel(handshakeSecret, "s hs traffic", hash, 32);
			writeKeys[1] = new PacketProtection(clientHandshakeSecret);
			readKeys[1] = new PacketProtection(serverHandshakeSecret);
		}

		void Extensions(PacketBuffer body, int length) {
			int end = body.Position + length;
			while (body.Position < end) {
				int kind = Read(body, 2);
				// Each entry is a 2-byte type and a 2-byte-length value.
				byte[] data = body.ReadBytes(Read(body, 2));
				if (kind == 0x39)
					peerParameters = TransportParameters.Decode(data);
				else if (kind == 16)
					negotiated["ALPN"] = Encoding.ASCII.GetString(data, 3, data[2]);
			}
			// EncryptedExtensions without transport parameters ends the handshake.
			if (peerParameters == null)
				throw new ErrorCodeException(1013, "The server sent no QUIC transport parameters.");
		}

		void Certificate(PacketBuffer body) {
			// Skips certificate_request_context and the 3-byte list length; only the first
			// certificate's DER is read.
			body.ReadBytes(body.ReadByte());
			Read(body, 3);
			byte[] der = body.ReadBytes(Read(body, 3));
			serverCertificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(der);
			// The verdict is read back from accept[0] after the callback, so whatever value the
			// callback leaves there decides.
			bool[] accept = { false };
			string status;
			try {
				X509Certificate2 certificate = new X509Certificate2(der);
				using (X509Chain chain = new X509Chain()) {
					// Revocation is not consulted; trust comes from chain building and the name
					// check only.
					chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
					accept[0] = chain.Build(certificate) && (serverName == null || MatchesName(certificate, serverName));
					// Status is "OK", the first chain status text, or the name-mismatch text when
					// the chain built but the name differed.
					status = accept[0] ? "OK" : chain.ChainStatus.Length > 0 ? chain.ChainStatus[0].StatusInformation.Trim() : "The certificate does not match the server name.";
				}
			} catch (Exception ex) {
				// Any exception during checking leaves accept[0] false with its message as the
				// status.
				status = "The certificate could not be checked: " + ex.Message;
			}
			connection.OnSSLServerAuthentication(der, serverCertificate.SubjectDN.ToString(), serverCertificate.IssuerDN.ToString(), status, accept);
			if (!accept[0])
				throw new ErrorCodeException(1014, "Server certificate rejected: " + status);
		}

		static bool MatchesName(X509Certificate2 certificate, string name) {
			string dns = certificate.GetNameInfo(X509NameType.DnsName, false);
			// A wildcard compares the suffix after the star: "*.example.net" matches
			// "a.example.net".
			return string.Equals(dns, name, StringComparison.OrdinalIgnoreCase) || dns.StartsWith("*.") && name.EndsWith(dns.Substring(1), StringComparison.OrdinalIgnoreCase);
		}

		void CertificateVerify(PacketBuffer body, byte[] transcriptHash) {
			int scheme = Read(body, 2);
			byte[] signature = body.ReadBytes(Read(body, 2));
			string algorithm;
			switch (scheme) {
			case 0x0403: algorithm = "SHA256WITHECDSA"; break;
			case 0x0503: algorithm = "SHA384WITHECDSA"; break;
			case 0x0804: algorithm = "SHA256WITHRSAANDMGF1"; break;
			case 0x0805: algorithm = "SHA384WITHRSAANDMGF1"; break;
			case 0x0806: algorithm = "SHA512WITHRSAANDMGF1"; break;
			case 0x0401: algorithm = "SHA256WITHRSA"; break;
			case 0x0501: algorithm = "SHA384WITHRSA"; break;
			case 0x0601: algorithm = "SHA512WITHRSA"; break;
			case 0x0807: algorithm = "Ed25519"; break;
			default: throw new ErrorCodeException(1013, "Unsupported signature scheme 0x" + scheme.ToString("x4") + ".");
			}
			// 64 bytes of 0x20, the 33-byte context string, one zero byte left by the array's
			// initialization, then the transcript hash at offset 98.
			byte[] content = new byte[64 + 34 + transcriptHash.Length];
			for (int i = 0; i < 64; i++)
				content[i] = 32;
			Encoding.ASCII.GetBytes("TLS 1.3, server CertificateVerify").CopyTo(content, 64);
			transcriptHash.CopyTo(content, 98);
			ISigner signer = SignerUtilities.GetSigner(algorithm);
			// The public key comes from the certificate parsed in Certificate, which always
			// precedes this message.
			signer.Init(false, serverCertificate.GetPublicKey());
			signer.BlockUpdate(content, 0, content.Length);
			if (!signer.VerifySignature(signature))
				throw new ErrorCodeException(1014, "The server's CertificateVerify signature is wrong.");
		}

		void Finished(PacketBuffer body, byte[] transcriptHash) {
			byte[] verify = body.ReadBytes(32);
			// The server Finished is an HMAC over the hash through CertificateVerify, keyed from
			// the server handshake secret.
			if (!PacketUtil.BytesEqual(verify, FinishedMac(serverHandshakeSecret, transcriptHash)))
				throw new ErrorCodeException(1014, "The server's Finished message is wrong.");
			byte[] hash = QuicHkdf.Hash(transcript.ToArray());
			// The master secret chains from the handshake secret through "derived" with a zero
			// key, and both application secrets use the hash through the server Finished.
			byte[] master = QuicHkdf.Extract(DeriveSecret(handshakeSecret, "derived", ConnectionBase.EmptyBytes), new byte[32]);
			writeKeys[2] = new PacketProtection(QuicHkdf.ExpandLabel(master, "c ap traffic", hash, 32));
			readKeys[2] = new PacketProtection(QuicHkdf.ExpandLabel(master, "s ap traffic", hash, 32));
			// The client Finished MACs that same hash with the client handshake secret and is
			// added to the transcript before sending.
			byte[] finished = Message(20, FinishedMac(clientHandshakeSecret, hash));
			transcript.Write(finished, 0, finished.Length);
			connection.SendCryptoData(finished);
			connection.FinishHandshake();
		}

		static byte[] FinishedMac(byte[] secret, byte[] transcriptHash) {
			// The finished key is expanded from the traffic secret with an empty context.
			using (HMACSHA256 hmac = new HMACSHA256(QuicHkdf.ExpandLabel(secret, "finished", ConnectionBase.EmptyBytes, 32)))
				return hmac.ComputeHash(transcriptHash);
		}

		static byte[] DeriveSecret(byte[] secret, string label, byte[] messages) {
			// Messages is hashed first, so an empty array gives the hash of nothing.
			return QuicHkdf.ExpandLabel(secret, label, QuicHkdf.Hash(messages), 32);
		}

		static int Read(PacketBuffer body, int size) {
			int value = 0;
			for (int i = 0; i < size; i++)
				value = value << 8 | body.ReadByte();
			return value;
		}
		static void Put(Stream output, int value, int size) {
			// Writes the low size bytes big-endian: 0x1301 with size 2 gives 13 01.
			for (int i = size - 1; i >= 0; i--)
				output.WriteByte((byte)(value >> (8 * i)));
		}
		static byte[] Vector(int lengthSize, byte[] data) {
			MemoryStream output = new MemoryStream();
			Put(output, data.Length, lengthSize);
			output.Write(data, 0, data.Length);
			return output.ToArray();
		}
		static void Extension(Stream output, int type, byte[] data) {
			Put(output, type, 2);
			Put(output, data.Length, 2);
			output.Write(data, 0, data.Length);
		}
		static byte[] Message(int type, byte[] body) {
			// A handshake message is the type byte followed by its body with a 3-byte length.
			return PacketUtil.Concat(new[] { (byte)type }, Vector(3, body));
		}
	}

	/// <summary>The QUIC transport parameters (RFC 9000 section 18), this endpoint's or the peer's.</summary>
	sealed class TransportParameters {
		/// <summary>initial_max_stream_data for each kind of stream.</summary>
		internal int InitialMaxStreamData = 512 * 1024;
		/// <summary>max_idle_timeout in milliseconds, 0 for none.</summary>
		internal int MaxIdleTimeout;
		/// <summary>initial_source_connection_id.</summary>
		internal byte[] InitialSourceConnectionId;
		/// <summary>initial_max_data.</summary>
		internal long InitialMaxData = 512 * 1024;
		/// <summary>initial_max_streams_bidi and initial_max_streams_uni.</summary>
		internal long InitialMaxStreamsBidi = 100, InitialMaxStreamsUni = 100;
		/// <summary>max_ack_delay in milliseconds.</summary>
		internal long MaxAckDelay = 25;
		/// <summary>The peer's initial_max_stream_data_bidi_local, _bidi_remote and _uni.</summary>
		internal long BidiLocal, BidiRemote, Uni;

		internal byte[] Encode() {
			// Parameters are written into a 256-byte buffer and ToArray returns the written part.
			PacketBuffer output = new PacketBuffer(new byte[256]);
			Parameter(output, 0x01, MaxIdleTimeout);
			Parameter(output, 0x04, InitialMaxData);
			Parameter(output, 0x05, InitialMaxStreamData);
			// The one InitialMaxStreamData value is advertised for bidi_local, bidi_remote and uni
			// alike.
			Parameter(output, 0x06, InitialMaxStreamData);
			Parameter(output, 0x07, InitialMaxStreamData);
			Parameter(output, 0x08, InitialMaxStreamsBidi);
			Parameter(output, 0x09, InitialMaxStreamsUni);
			Parameter(output, 0x0b, MaxAckDelay);
			// initial_source_connection_id is written raw with its length, unlike the varint
			// parameters.
			output.WriteVarint(0x0f);
			output.WriteVarint(InitialSourceConnectionId.Length);
			output.WriteBytes(InitialSourceConnectionId);
			return output.ToArray();
		}
		static void Parameter(PacketBuffer output, int id, long value) {
			output.WriteVarint(id);
			// Each parameter is id, value length, value; 25 fits a one-byte varint, so MaxAckDelay
			// goes out as 0x0b, 1, 25.
			output.WriteVarint(PacketBuffer.VarintSize(value));
			output.WriteVarint(value);
		}
		internal static TransportParameters Decode(byte[] data) {
			TransportParameters peer = new TransportParameters();
			// Absent limits must read as 0, so these defaults are cleared; MaxAckDelay keeps 25
			// when absent.
			peer.InitialMaxData = peer.InitialMaxStreamsBidi = peer.InitialMaxStreamsUni = 0;
			PacketBuffer input = new PacketBuffer(data);
			while (input.Remaining() > 0) {
				long id = input.ReadVarint();
				// Each value is cut out by its length first, so unknown parameters are skipped
				// without parsing.
				PacketBuffer value = new PacketBuffer(input.ReadBytes((int)input.ReadVarint()));
				// Ids above 0x100 are clamped to 0x100, matching no case, which keeps large ids
				// from overflowing the int switch.
				switch ((int)Math.Min(id, 0x100)) {
				case 0x01: peer.MaxIdleTimeout = (int)value.ReadVarint(); break;
				case 0x04: peer.InitialMaxData = value.ReadVarint(); break;
				case 0x05: peer.BidiLocal = value.ReadVarint(); break;
				case 0x06: peer.BidiRemote = value.ReadVarint(); break;
				case 0x07: peer.Uni = value.ReadVarint(); break;
				case 0x08: peer.InitialMaxStreamsBidi = value.ReadVarint(); break;
				case 0x09: peer.InitialMaxStreamsUni = value.ReadVarint(); break;
				case 0x0b: peer.MaxAckDelay = value.ReadVarint(); break;
				// Takes the value's whole byte array as the peer's source connection ID.
				case 0x0f: peer.InitialSourceConnectionId = value.Data; break;
				}
			}
			return peer;
		}
		public override string ToString() {
			return "max_idle_timeout=" + MaxIdleTimeout + ", initial_max_data=" + InitialMaxData + ", initial_max_stream_data=" + InitialMaxStreamData + "/" + BidiLocal + "/" + BidiRemote + "/" + Uni + ", initial_max_streams=" + InitialMaxStreamsBidi + "/" + InitialMaxStreamsUni + ", max_ack_delay=" + MaxAckDelay;
		}
	}

	/// <summary>The connection IDs: this endpoint's source ID, the peer's current one and the first destination ID.</summary>
	sealed class QuicConnectionIds {
		/// <summary>
		/// The source ID is LocalCidLength random bytes; the first destination ID is 8 random
		/// bytes.
		/// </summary>
		readonly byte[] source = CryptoHelpers.GenerateRandomBytes(QuicPacket.LocalCidLength), original = CryptoHelpers.GenerateRandomBytes(8);
		byte[] destination;
		readonly Hashtable peerIds = new Hashtable();
		public QuicConnectionIds() {
			// Packets go to the random original ID until SetDestinationId replaces it with the
			// peer's chosen one.
			destination = original;
		}
		/// <summary>This endpoint's connection ID.</summary>
		internal byte[] GetSourceId() {
			return source;
		}
		/// <summary>The peer's connection ID, the destination of the packets sent.</summary>
		internal byte[] GetDestinationId() {
			return destination;
		}
		internal void SetDestinationId(byte[] peerId) {
			destination = peerId;
		}
		/// <summary>A further ID the peer offers (NEW_CONNECTION_ID) by sequence number.</summary>
		internal void AddPeerId(long sequence, byte[] peerId) {
			// A later offer with the same sequence number replaces the earlier ID.
			peerIds[sequence] = peerId;
		}
		/// <summary>The destination ID of the first Initial.</summary>
		internal byte[] GetOriginalDestinationId() {
			// Stays the first random ID after SetDestinationId, for Initial key derivation and the
			// Retry tag.
			return original;
		}
	}
}
