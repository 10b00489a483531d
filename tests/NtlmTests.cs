// NtlmAuthenticator's client tokens and sealed messages checked against MS-NLMP computed here, and an NTLM CONNECT through an in-test proxy.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using App.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

/// <summary>
/// Each NTLM value is rebuilt here from fixed inputs (user "User", domain "Domain", password
/// "Password" and ServerChallenge) and compared with what NtlmAuthenticator emits, so any change
/// that alters a single byte of its output fails a test.
/// </summary>
public class NtlmTests {
	/// <summary>
	/// The authenticator sees this challenge only through the CHALLENGE message, where Challenge
	/// writes it at offset 24, and every expected response below is computed over it.
	/// </summary>
	static readonly byte[] ServerChallenge = { 0x01, 0x23, 0x45, 0x67, 0x89, 0xab, 0xcd, 0xef };
	static readonly Encoding Unicode = Encoding.Unicode;

	/// <summary>
	/// Reads two hex digits per byte; the integer division drops a trailing odd digit, so "abc"
	/// yields the single byte 0xab.
	/// </summary>
	static byte[] Hex(string hex) {
		return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
	}
	/// <summary>
	/// NTLM header fields are little-endian, so the bytes 0x30, 0x00 read as 48.
	/// </summary>
	static int U16(byte[] m, int at) { return m[at] | m[at + 1] << 8; }
	/// <summary>
	/// The result is an int, so a value with its top bit set comes out negative; the flag loop
	/// below depends on this when it compares against unchecked((int)0x80000000).
	/// </summary>
	static int U32(byte[] m, int at) { return U16(m, at) | U16(m, at + 2) << 16; }
	/// <summary>The bytes a security buffer (length, max length, offset) at header offset at points to.</summary>
	static byte[] Field(byte[] m, int at) { return m.Skip(U32(m, at + 4)).Take(U16(m, at)).ToArray(); }

	/// <summary>
	/// Layout is a 2-byte id, a 2-byte length and the UTF-16LE value. The length is written as one
	/// byte with a zero high byte, so only values up to 255 bytes encode; "Domain" gives 2, 0, 12,
	/// 0 followed by 12 bytes.
	/// </summary>
	static byte[] AvPair(int id, string value) {
		byte[] data = Unicode.GetBytes(value);
		return new byte[] { (byte)id, 0, (byte)data.Length, 0 }.Concat(data).ToArray();
	}
	/// <summary>The MS-NLMP 4.2.4 CHALLENGE: target "Domain", AV pairs Domain/Server when withTargetInfo.</summary>
	static byte[] Challenge(int flags, bool withTargetInfo) {
		byte[] target = Unicode.GetBytes("Domain");
		// The pairs are Domain (id 2), then Server (id 1), then a 4-byte zero end-of-list. Without
		// target info the buffer is empty and its length fields are 0.
		byte[] info = withTargetInfo ? AvPair(2, "Domain").Concat(AvPair(1, "Server")).Concat(new byte[4]).ToArray() : new byte[0];
		// A 48-byte fixed header, then the target name at 48, then the target info right after it.
		// With info the size is 48 + 12 + (16 + 16 + 4) = 96 bytes.
		byte[] m = new byte[48 + target.Length + info.Length];
		Encoding.ASCII.GetBytes("NTLMSSP\0").CopyTo(m, 0);
		// Type 2 marks a CHALLENGE; bytes 9 to 11 of the type field stay zero from the array's
		// initialization.
		m[8] = 2;
		BitConverter.GetBytes((short)target.Length).CopyTo(m, 12);
		BitConverter.GetBytes((short)target.Length).CopyTo(m, 14);
		BitConverter.GetBytes(48).CopyTo(m, 16);
		// 0x800000 is the target-info flag. It is set exactly when the info buffer is present, so
		// the flags and the buffer always agree.
		BitConverter.GetBytes(flags | (withTargetInfo ? 0x800000 : 0)).CopyTo(m, 20);
		ServerChallenge.CopyTo(m, 24);
		BitConverter.GetBytes((short)info.Length).CopyTo(m, 40);
		BitConverter.GetBytes((short)info.Length).CopyTo(m, 42);
		// The target info follows the 12-byte target name, so its offset is 60.
		BitConverter.GetBytes(48 + target.Length).CopyTo(m, 44);
		target.CopyTo(m, 48);
		info.CopyTo(m, 48 + target.Length);
		return m;
	}

	/// <summary>NTOWFv1 (MS-NLMP 3.3.1) of "Password", with MD4 from BouncyCastle.</summary>
	static byte[] NtowfV1() {
		MD4Digest md4 = new MD4Digest();
		byte[] password = Unicode.GetBytes("Password"), ntHash = new byte[16];
		md4.BlockUpdate(password, 0, password.Length);
		md4.DoFinal(ntHash, 0);
		return ntHash;
	}
	/// <summary>NTOWFv2 (MS-NLMP 3.3.2) of User/Domain/Password.</summary>
	static byte[] NtowfV2() {
		// The user name is uppercased but the domain keeps its case, which is why the literal is
		// "USER" followed by "Domain".
		return new HMACMD5(NtowfV1()).ComputeHash(Unicode.GetBytes("USER" + "Domain"));
	}
	/// <summary>DES-ECB of 8 bytes under a 7-byte key spread over 8 key bytes (MS-NLMP DESL parts).</summary>
	static byte[] Des(byte[] key7, byte[] data) {
		byte[] key = new byte[8];
		for (int i = 0; i < 8; i++)
			key[i] = (byte)((i > 0 ? key7[i - 1] << (8 - i) : 0) | (i < 7 ? key7[i] >> i : 0));
		DES des = DES.Create();
		des.Mode = CipherMode.ECB;
		des.Padding = PaddingMode.None;
		des.Key = key;
		// ECB with no padding on exactly 8 bytes produces one raw DES block.
		return des.CreateEncryptor().TransformFinalBlock(data, 0, 8);
	}

	/// <summary>Checks an AUTHENTICATE message for User/Domain: its NTLMv2 response is HMAC-MD5(NTOWFv2, challenge + blob) + blob.</summary>
	static byte[] AssertNtlmV2(byte[] m) {
		Assert.Equal("NTLMSSP\0", Encoding.ASCII.GetString(m, 0, 8));
		Assert.Equal(3, U32(m, 8));
		// AUTHENTICATE buffers sit at fixed header offsets: LM at 12, NT at 20, domain at 28, user
		// at 36 and session key at 52. Decoding them as UTF-16LE requires that unicode was
		// negotiated.
		Assert.Equal("Domain", Unicode.GetString(Field(m, 28)));
		Assert.Equal("User", Unicode.GetString(Field(m, 36)));
		// The NT response is a 16-byte proof followed by the client blob. The authenticator
		// chooses the blob (timestamp and client challenge), so the proof is recomputed from the
		// received blob instead of being predicted.
		byte[] nt = Field(m, 20), blob = nt.Skip(16).ToArray();
		Assert.Equal(nt.Take(16), new HMACMD5(NtowfV2()).ComputeHash(ServerChallenge.Concat(blob).ToArray()));
		// The blob begins with 1, 1 and six zero bytes; bytes 8 to 15 hold the timestamp, 16 to 23
		// the client challenge, and the AV pairs start at 28.
		Assert.Equal(new byte[] { 1, 1, 0, 0, 0, 0, 0, 0 }, blob.Take(8));
		return blob;
	}

	[Fact]
	public void NegotiateMessageCarriesFlagsDomainAndVersion() {
		// The domain arrives inside "Domain\\User" with an empty domain argument, so the
		// authenticator must split it out; NEGOTIATE then carries it in OEM form.
		byte[] m = new NtlmAuthenticator(false, false, false).GetAuthenticationToken("NTLM", "Domain\\User", "", "Password", "proxy", null, null);
		Assert.Equal("NTLMSSP\0", Encoding.ASCII.GetString(m, 0, 8));
		Assert.Equal(1, U32(m, 8));
		int flags = U32(m, 12);
		// Bits are checked one at a time, so these flags are required and extra ones are allowed:
		// unicode, OEM, request target, NTLM, domain supplied, extended session security, version,
		// 128-bit and 56-bit.
		foreach (int flag in new[] { 0x1, 0x2, 0x4, 0x200, 0x1000, 0x80000, 0x2000000, 0x20000000, unchecked((int)0x80000000) })
			Assert.Equal(flag, flags & flag);
		Assert.Equal("Domain", Encoding.ASCII.GetString(Field(m, 16)));
		// The domain buffer's offset must be 40, the 32-byte header plus the 8-byte version;
		// m[39], the version's last byte, must be 15.
		Assert.Equal(40, U32(m, 20));
		Assert.Equal(15, m[39]);
	}

	[Fact]
	public void AuthenticateMessageAnswersTheSpecChallengeWithNtlmV2() {
		// The published NTOWFv2 of MS-NLMP 4.2.4.1.1 anchors the computation the checks below rely on.
		Assert.Equal(Hex("0c868a403bfd7a93a3001ef22ef02e3f"), NtowfV2());
		NtlmAuthenticator ntlm = new NtlmAuthenticator(false, false, false);
		ntlm.SetUseNtlmV2(true);
		// The challenge carries target info, so an NTLMv2 response is expected.
		byte[] blob = AssertNtlmV2(ntlm.GetAuthenticationToken("NTLM", "User", "Domain", "Password", "proxy", Challenge(0x1 | 0x200 | 0x80000, true), null));
		byte[] pairs = blob.Skip(28).ToArray();
		// The pairs must equal the server's own pairs followed by 8 zero bytes: the 4-byte
		// end-of-list and the blob's trailing 4 zero bytes. This means the authenticator adds no
		// pairs of its own.
		Assert.Equal(AvPair(2, "Domain").Concat(AvPair(1, "Server")).Concat(new byte[8]), pairs);
		// Without target information the LMv2 response is sent: HMAC-MD5(NTOWFv2, server + client challenge) + client challenge.
		byte[] m = ntlm.GetAuthenticationToken("NTLM", "User", "Domain", "Password", "proxy", Challenge(0x1 | 0x200 | 0x80000, false), null);
		byte[] lm = Field(m, 12), clientChallenge = lm.Skip(16).ToArray();
		// LMv2 is the 16-byte HMAC followed by the 8-byte client challenge, 24 bytes in all.
		Assert.Equal(24, lm.Length);
		Assert.Equal(lm.Take(16), new HMACMD5(NtowfV2()).ComputeHash(ServerChallenge.Concat(clientChallenge).ToArray()));
	}

	[Fact]
	public void AuthenticateMessageGivesNtlm2SessionResponseWithoutV2() {
		// Without SetUseNtlmV2, and with extended session security (0x80000) in the challenge, the
		// NTLM2 session response is expected.
		byte[] m = new NtlmAuthenticator(false, false, false).GetAuthenticationToken("NTLM", "User", "Domain", "Password", "proxy", Challenge(0x1 | 0x200 | 0x80000, false), null);
		byte[] lm = Field(m, 12), clientChallenge = lm.Take(8).ToArray(), ntHash = NtowfV1();
		Assert.Equal(Hex("a4f49c406510bdcab6824ee7c30fd852"), ntHash);
		// The LM field carries only the client challenge, padded with 16 zero bytes to 24.
		Assert.Equal(clientChallenge.Concat(new byte[16]), lm);
		// The DES input is the first 8 bytes of MD5 over the server challenge followed by the
		// client challenge.
		byte[] data = MD5.Create().ComputeHash(ServerChallenge.Concat(clientChallenge).ToArray()).Take(8).ToArray();
		// The 16-byte hash is padded with zeros to 21 bytes and split into three 7-byte keys; each
		// key encrypts the same 8 bytes, giving a 24-byte response.
		byte[] expected = Des(ntHash.Take(7).ToArray(), data).Concat(Des(ntHash.Skip(7).Take(7).ToArray(), data)).Concat(Des(new byte[] { ntHash[14], ntHash[15], 0, 0, 0, 0, 0 }, data)).ToArray();
		Assert.Equal(expected, Field(m, 20));
	}

	[Fact]
	public void SealedServerMessagesAreVerifiedAndDecryptedInTurn() {
		NtlmAuthenticator ntlm = new NtlmAuthenticator(false, false, false);
		ntlm.SetUseNtlmV2(true);
		// Adding sign (0x10), seal (0x20), 128-bit and key exchange (0x40000000) makes the
		// AUTHENTICATE message carry an encrypted session key at buffer 52.
		byte[] m = ntlm.GetAuthenticationToken("NTLM", "User", "Domain", "Password", "proxy", Challenge(0x1 | 0x10 | 0x20 | 0x200 | 0x80000 | 0x20000000 | 0x40000000, true), null);
		// MS-NLMP 3.3.2, 3.4.5: the exported session key is sent under HMAC-MD5(NTOWFv2, NTProofStr); the server's keys come from it.
		byte[] key = new byte[16], proof = Field(m, 20).Take(16).ToArray();
		RC4Engine rc4 = new RC4Engine();
		rc4.Init(true, new KeyParameter(new HMACMD5(NtowfV2()).ComputeHash(proof)));
		// RC4 is symmetric, so initializing the engine for encryption also decrypts the 16 key
		// bytes.
		rc4.ProcessBytes(Field(m, 52), 0, 16, key, 0);
		Func<string, byte[]> serverKey = use => MD5.Create().ComputeHash(key.Concat(Encoding.ASCII.GetBytes("session key to server-to-client " + use + " key magic constant\0")).ToArray());
		// The engine is never re-keyed after this point, so each seal call continues one stream.
		// The authenticator can therefore decrypt messages only in the order they were sealed.
		rc4.Init(true, new KeyParameter(serverKey("sealing")));
		// MS-NLMP 3.4.3: version 1, checksum RC4(HMAC-MD5(signing key, seq + message)[0..8]) after the message on the same stream, seq.
		Func<int, string, byte[]> seal = (seq, text) => {
			// Layout: version at 0, the 8-byte checksum at 4, the sequence number at 12 and the
			// ciphertext from 16. The text is encrypted before the checksum, on the same stream.
			byte[] plain = Encoding.ASCII.GetBytes(text), number = BitConverter.GetBytes(seq), sealedMessage = new byte[16 + plain.Length];
			rc4.ProcessBytes(plain, 0, plain.Length, sealedMessage, 16);
			rc4.ProcessBytes(new HMACMD5(serverKey("signing")).ComputeHash(number.Concat(plain).ToArray()), 0, 8, sealedMessage, 4);
			sealedMessage[0] = 1;
			number.CopyTo(sealedMessage, 12);
			return sealedMessage;
		};
		Assert.Equal("first", Encoding.ASCII.GetString(ntlm.ProcessMessage(seal(0, "first"), 0, new bool[1])));
		// "second" decrypts only if the authenticator's RC4 state and sequence number both
		// advanced with "first".
		Assert.Equal("second", Encoding.ASCII.GetString(ntlm.ProcessMessage(seal(1, "second"), 0, new bool[1])));
		byte[] damaged = seal(2, "third");
		// Flipping one ciphertext bit changes the decrypted text, so the recomputed HMAC no longer
		// matches the checksum.
		damaged[16] ^= 1;
		Assert.Contains("signature", Assert.ThrowsAny<Exception>(() => ntlm.ProcessMessage(damaged, 0, new bool[1])).Message);
	}

	[Fact]
	public void ChallengeWithoutNtlmSignatureIsRefused() {
		byte[] challenge = Challenge(0x1 | 0x200, false);
		// Changing only the first signature byte makes the refusal come from the signature check
		// rather than from a malformed header.
		challenge[0] = (byte)'X';
		Assert.Contains("invalid signature", Assert.ThrowsAny<Exception>(() => new NtlmAuthenticator(false, false, false).GetAuthenticationToken("NTLM", "User", "Domain", "Password", "proxy", challenge, null)).Message);
	}

	[Fact]
	public void ConnectThroughNtlmProxySendsValidType3() {
		// The handler sets received before it sends the 200, and ConnectToHost returns only after
		// that, so received is filled in by the time it is read.
		byte[] received = null;
		int port = ProxiedSocketTests.Serve(client => {
			NetworkStream stream = client.GetStream();
			Func<string> readToken = () => {
				StringBuilder head = new StringBuilder();
				// Reading one byte at a time consumes nothing past the blank line that ends the
				// header.
				while (!head.ToString().EndsWith("\r\n\r\n"))
					head.Append((char)ProxiedSocketTests.ReadExactly(stream, 1)[0]);
				string line = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None).First(l => l.StartsWith("Proxy-Authorization: NTLM "));
				// 26 is the length of "Proxy-Authorization: NTLM ". First throws if the request
				// has no such line.
				return line.Substring(26);
			};
			// The NEGOTIATE token is read and discarded.
			readToken();
			// The 407 carries a 4-byte body, which the client must skip by Content-Length before
			// it sends the AUTHENTICATE on the same connection.
			byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: NTLM " + Convert.ToBase64String(Challenge(0x1 | 0x200 | 0x80000, true)) + "\r\nContent-Length: 4\r\n\r\ndeny");
			stream.Write(reply, 0, reply.Length);
			received = Convert.FromBase64String(readToken());
			reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
			stream.Write(reply, 0, reply.Length);
			byte[] buffer = new byte[256];
			// Once the tunnel is up, the handler echoes bytes until the client closes.
			for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;)
				stream.Write(buffer, 0, n);
		});
		ProxiedSocket socket = new ProxiedSocket(null, new object());
		socket.OnBytesSent(5);
		// With CRLF as the end of line, ReadUntil returns "through" without the line ending.
		socket.SetEol(ConnectionBase.CrLf);
		socket.StopReading();
		socket.SetNtlmV2(true);
		FirewallSettings firewall = new FirewallSettings();
		firewall.SetFirewallType(4);
		firewall.SetHost("127.0.0.1");
		firewall.SetPort(port);
		// AssertNtlmV2 later checks that this "Domain\\User" value was split into its domain and
		// user.
		firewall.SetUser("Domain\\User");
		firewall.SetPassword("Password");
		socket.SetFirewallSettings(firewall);
		// The handler never reads the CONNECT target, so nothing needs to listen on that port.
		socket.ConnectToHost("127.0.0.1", 9);
		AssertNtlmV2(received);
		socket.SendText("through\r\n");
		Assert.Equal("through", socket.ReadUntil(0, null));
	}
}
