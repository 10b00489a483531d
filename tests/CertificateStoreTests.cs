// CertificateManager, Pkcs12Store, the trust check and the OCSP/CRL checks on certificates, PFX, PEM, .p7b files, OCSP answers and CRLs that openssl makes here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using App.Cryptography;
using Xunit;

public class CertificateStoreTests : IDisposable {
	readonly string dir = Path.Combine(Path.GetTempPath(), "certstore-" + Guid.NewGuid().ToString("N"));

	public CertificateStoreTests() {
		Directory.CreateDirectory(dir);
		Ssl("req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 30 -subj \"/C=US/O=Example/CN=Test CA\"");
		Leaf("rsa", "-newkey rsa:2048");
		Leaf("ec", "-newkey ec -pkeyopt ec_paramgen_curve:prime256v1");
	}

	public void Dispose() {
		Directory.Delete(dir, true);
	}

	internal string P(string name) {
		return Path.Combine(dir, name);
	}

	internal string Ssl(string arguments) {
		ProcessStartInfo start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
		using (Process process = Process.Start(start)) {
			string output = process.StandardOutput.ReadToEnd(), errors = process.StandardError.ReadToEnd();
			process.WaitForExit();
			Assert.True(process.ExitCode == 0, "openssl " + arguments + ": " + errors);
			return output.Trim();
		}
	}

	void Leaf(string name, string key, string extensions = "") {
		Ssl("req " + key + " -nodes -keyout " + name + ".key -out " + name + ".csr -subj \"/C=US/O=Example/CN=" + name + ".example\"");
		Ssl("x509 -req -in " + name + ".csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 -out " + name + ".crt" + extensions);
	}

	/// <summary>openssl's subject, issuer, serial and SHA-1 fingerprint of a certificate file.</summary>
	string[] Fields(string file) {
		Func<string, string> value = option => Ssl("x509 -in " + file + " -noout -nameopt RFC2253 " + option).Split(new[] { '=' }, 2)[1];
		return new[] { value("-subject"), value("-issuer"), value("-serial"), value("-fingerprint -sha1").Replace(":", "") };
	}

	sealed class Listener : ICertificateListener {
		internal readonly List<byte[]> Certificates = new List<byte[]>();
		public void OnCertificate(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey) { Certificates.Add(encoded); }
		public void OnChainCertificate(byte[] encoded, string subject, string issuer, string serialNumber, int errorStatus, int infoStatus) { }
		public void OnKeyInfo(string name, int size, string algorithm, int flags) { }
		public void OnError(int code, string message) { }
		public void OnStoreName(string name) { }
		public void OnLog(int level, string message, string category) { }
	}

	CertificateManager Manager(int storeType, byte[] content, string password, object events) {
		CertificateManager manager = new CertificateManager(events, null);
		manager.SetStoreType(storeType);
		manager.SetStoreContent(content);
		manager.SetStorePassword(password);
		return manager;
	}

	[Theory]
	[InlineData("pfx file, RSA, AES-256")]
	[InlineData("pfx bytes, EC, legacy")]
	[InlineData("pem bundle")]
	[InlineData("p7b DER")]
	[InlineData("p7b PEM")]
	public void ListCertificatesByStoreType(string kind) {
		File.WriteAllText(P("bundle.pem"), File.ReadAllText(P("rsa.crt")) + File.ReadAllText(P("ca.crt")));
		string[] expected = { "rsa.crt", "ca.crt" };
		int storeType;
		byte[] content;
		if (kind.StartsWith("pfx file")) {
			Ssl("pkcs12 -export -inkey rsa.key -in rsa.crt -certfile ca.crt -passout pass:secret -out store.pfx");
			storeType = 2;
			content = Encoding.UTF8.GetBytes(P("store.pfx"));
		} else if (kind.StartsWith("pfx bytes")) {
			Ssl("pkcs12 -export -legacy -inkey ec.key -in ec.crt -certfile ca.crt -passout pass:secret -out store.pfx");
			storeType = 3;
			content = File.ReadAllBytes(P("store.pfx"));
			expected = new[] { "ec.crt", "ca.crt" };
		} else if (kind == "pem bundle") {
			File.AppendAllText(P("bundle.pem"), File.ReadAllText(P("rsa.key")));
			storeType = 6;
			content = Encoding.UTF8.GetBytes(P("bundle.pem"));
		} else {
			// A .p7b store is sorted into a chain, root first.
			bool der = kind.EndsWith("DER");
			Ssl("crl2pkcs7 -nocrl -certfile bundle.pem -out store.p7b -outform " + (der ? "DER" : "PEM"));
			storeType = der ? 11 : 12;
			content = der ? Encoding.UTF8.GetBytes(P("store.p7b")) : File.ReadAllBytes(P("store.p7b"));
			expected = new[] { "ca.crt", "rsa.crt" };
		}
		Listener listener = new Listener();
		string[] lines = Manager(storeType, content, "secret", listener).ListCertificates().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		Assert.Equal(expected.Length, lines.Length);
		for (int i = 0; i < lines.Length; i++) {
			string[] listed = lines[i].Split('\t'), openssl = Fields(expected[i]);
			Assert.Equal(openssl[0], listed[0].Replace(", ", ","));
			Assert.Equal(openssl[1], listed[1].Replace(", ", ","));
			Assert.Equal(openssl[2], listed[2]);
			byte[] der = Convert.FromBase64String(string.Concat(Encoding.ASCII.GetString(listener.Certificates[i]).Split('\n').Where(line => !line.StartsWith("-----"))));
			Assert.Equal(openssl[3], BitConverter.ToString(SHA1.Create().ComputeHash(der)).Replace("-", ""));
			// The leaf has its key (in a PFX by its bag's local key id, in PEM by its public key), the CA none.
			Assert.Equal((storeType <= 3 || storeType == 6) && expected[i] != "ca.crt" ? "True" : "False", listed[3]);
		}
	}

	[Fact]
	public void WrongPfxPasswordIsTheStoresError() {
		Ssl("pkcs12 -export -inkey rsa.key -in rsa.crt -passout pass:secret -out store.pfx");
		ErrorCodeException error = Assert.Throws<ErrorCodeException>(() => Manager(3, File.ReadAllBytes(P("store.pfx")), "wrong", null).ListCertificates());
		Assert.Contains("password is not correct", error.Message);
	}

	/// <summary>openssl derives the empty password's keys from its NUL terminator, BouncyCastle from no bytes.</summary>
	[Theory]
	[InlineData("openssl")]
	[InlineData("BouncyCastle")]
	public void LegacyPfxWithEmptyPasswordOpens(string maker) {
		if (maker == "openssl") {
			Ssl("pkcs12 -export -legacy -inkey rsa.key -in rsa.crt -passout pass: -out store.pfx");
		} else {
			Org.BouncyCastle.Pkcs.Pkcs12Store pfx = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
			object key = new Org.BouncyCastle.OpenSsl.PemReader(new StringReader(File.ReadAllText(P("rsa.key")))).ReadObject();
			Org.BouncyCastle.X509.X509Certificate certificate = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(File.ReadAllBytes(P("rsa.crt")));
			pfx.SetKeyEntry("rsa", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry((Org.BouncyCastle.Crypto.AsymmetricKeyParameter)key), new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(certificate) });
			using (FileStream output = File.Create(P("store.pfx"))) {
				pfx.Save(output, new char[0], new Org.BouncyCastle.Security.SecureRandom());
			}
		}
		Assert.StartsWith("CN=rsa.example, O=Example, C=US\t", Manager(3, File.ReadAllBytes(P("store.pfx")), "", null).ListCertificates());
	}

	[Fact]
	public void PrivateKeyPemOfPfxIsTheSameKey() {
		Ssl("pkcs12 -export -inkey rsa.key -in rsa.crt -certfile ca.crt -passout pass:secret -out store.pfx");
		Pkcs12Store store = new Pkcs12Store();
		store.Open(2, Encoding.UTF8.GetBytes(P("store.pfx")), "secret");
		CertificateEntry leaf = store.Entries.Cast<CertificateEntry>().Single(entry => PkcsStoreBase.GetSubject(entry.Certificate).StartsWith("CN=rsa.example"));
		Assert.True(store.HasPrivateKeyFor(leaf.LocalKeyId));
		string pem = store.GetPrivateKeyPem(leaf.LocalKeyId);
		Assert.StartsWith("-----BEGIN PRIVATE KEY-----", pem);
		File.WriteAllText(P("out.key"), pem);
		Assert.Equal(Ssl("pkey -in rsa.key -pubout"), Ssl("pkey -in out.key -pubout"));
	}

	[Fact]
	public void KeyInAnUnencryptedBagIsRead() {
		Ssl("pkcs12 -export -keypbe NONE -inkey ec.key -in ec.crt -passout pass:secret -out store.pfx");
		Pkcs12Store store = new Pkcs12Store();
		store.Open(3, File.ReadAllBytes(P("store.pfx")), "secret");
		string id = store.Entries.Cast<CertificateEntry>().Single().LocalKeyId;
		Assert.Equal(3, store.GetKeyAlgorithmIndex());
		File.WriteAllText(P("pem.key"), store.GetPrivateKeyPem(id));
		File.WriteAllText(P("handle.key"), "-----BEGIN PRIVATE KEY-----\n" + Convert.ToBase64String(store.GetPrivateKey(id).ToPkcs8()) + "\n-----END PRIVATE KEY-----\n");
		Assert.Equal(Ssl("pkey -in ec.key -pubout"), Ssl("pkey -in pem.key -pubout"));
		Assert.Equal(Ssl("pkey -in ec.key -pubout"), Ssl("pkey -in handle.key -pubout"));
		Assert.Equal("", store.GetCertificateAlias("CN=nobody", ConnectionBase.EmptyBytes));
	}

	[Fact]
	public void P7bKeepsEveryCertificateChainFirst() {
		File.WriteAllText(P("inter.cnf"), "basicConstraints=CA:true\n");
		Leaf("inter", "-newkey rsa:2048", " -extfile inter.cnf");
		Ssl("x509 -req -in rsa.csr -CA inter.crt -CAkey inter.key -CAcreateserial -days 30 -out rsa.crt");
		File.WriteAllText(P("bundle.pem"), File.ReadAllText(P("inter.crt")) + File.ReadAllText(P("ca.crt")) + File.ReadAllText(P("rsa.crt")) + File.ReadAllText(P("ec.crt")));
		Ssl("crl2pkcs7 -nocrl -certfile bundle.pem -out store.p7b");
		string[] lines = Manager(12, File.ReadAllBytes(P("store.p7b")), "", null).ListCertificates().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		Assert.Equal(new[] { "CN=Test CA", "CN=inter.example", "CN=rsa.example", "CN=ec.example" }, lines.Select(line => line.Split(',')[0]));
	}

	[Fact]
	public void CheckCertificateStatusTrustsChainsToTheBundle() {
		Ssl("req -x509 -newkey rsa:2048 -nodes -keyout stranger.key -out stranger.crt -days 30 -subj \"/CN=Stranger\"");
		File.Copy(P("ca.crt"), P("ca-bundle.pem"));
		CertificateManager manager = new CertificateManager(null, null);
		manager.SetCaFilePaths(P("missing.pem") + ";" + P("ca-bundle.pem"));
		manager.SetCertificate(new Certificate(File.ReadAllBytes(P("rsa.crt"))));
		Assert.EndsWith("\t0\t0", manager.CheckCertificateStatus().TrimEnd());
		manager.SetCertificate(new Certificate(File.ReadAllBytes(P("stranger.crt"))));
		Assert.EndsWith("\t20\t0", manager.CheckCertificateStatus().TrimEnd());
	}

	[Fact]
	public void CustomExtensionSettingsTakeTheirIndex() {
		CertificateManager manager = new CertificateManager(null, null);
		manager.ApplyOption(new ConfigRequest("CertCustomExtensionCount=2"));
		manager.ApplyOption(new ConfigRequest("CertCustomExtensionOID[1]=1.2.3.4"));
		Assert.Equal("", manager.ApplyOption(new ConfigRequest("CertCustomExtensionOID[0]")));
		Assert.Equal("1.2.3.4", manager.ApplyOption(new ConfigRequest("CertCustomExtensionOID[1]")));
	}

	[Fact]
	public void CertUsageNamesWithoutACertificate() {
		CertificateManager manager = new CertificateManager(null, null);
		manager.ApplyOption(new ConfigRequest("CertUsage=digitalSignature, keyEncipherment"));
		Assert.Equal("digitalSignature, keyEncipherment", manager.ApplyOption(new ConfigRequest("CertUsage")));
	}

	/// <summary>CertificateManager on web.crt, a leaf whose OCSP responder and CRL are on 127.0.0.1, which answers with the file "served".</summary>
	CertificateManager ServedLeaf() {
		int port = ProxiedSocketTests.Serve(client => {
			NetworkStream stream = client.GetStream();
			Match length = Regex.Match(HttpFeedTests.ReadHead(stream), "Content-Length: (\\d+)", RegexOptions.IgnoreCase);
			ProxiedSocketTests.ReadExactly(stream, length.Success ? int.Parse(length.Groups[1].Value) : 0);
			byte[] body = File.ReadAllBytes(P("served"));
			HttpFeedTests.Write(stream, "HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n", body);
		});
		File.WriteAllText(P("ca.cnf"), "authorityInfoAccess=OCSP;URI:http://127.0.0.1:" + port + "/\ncrlDistributionPoints=URI:http://127.0.0.1:" + port + "/\n[responder]\nextendedKeyUsage=OCSPSigning\n[ca]\ndefault_ca=d\n[d]\ndatabase=index.txt\ndefault_md=sha256\n");
		File.WriteAllText(P("index.txt"), "");
		Leaf("web", "-newkey rsa:2048", " -extfile ca.cnf");
		File.WriteAllText(P("bundle.pem"), File.ReadAllText(P("web.crt")) + File.ReadAllText(P("ca.crt")));
		CertificateManager manager = new CertificateManager(null, null);
		manager.SetCertificate(new Certificate(6, Encoding.UTF8.GetBytes(P("bundle.pem")), "", "CN=web.example"));
		return manager;
	}

	void Ca(string arguments) {
		Ssl("ca -config ca.cnf -keyfile ca.key -cert ca.crt " + arguments);
	}

	/// <summary>The error the setting gives, 0 for none.</summary>
	static int Check(CertificateManager manager, string setting) {
		try {
			manager.ApplyOption(new ConfigRequest(setting));
			return 0;
		} catch (ErrorCodeException error) {
			return error.GetErrorCode();
		}
	}

	[Fact]
	public void CheckOcspBelievesOnlyASignedGoodAnswer() {
		CertificateManager manager = ServedLeaf();
		Leaf("responder", "-newkey ec -pkeyopt ec_paramgen_curve:prime256v1", " -extfile ca.cnf -extensions responder");
		Ssl("req -x509 -newkey rsa:2048 -nodes -keyout stranger.key -out stranger.crt -days 30 -subj /CN=Stranger");
		Func<string, int> answer = signer => {
			Ssl("ocsp -index index.txt -CA ca.crt -issuer ca.crt -cert web.crt -rsigner " + signer + ".crt -rkey " + signer + ".key -respout served");
			return Check(manager, "CheckOCSP");
		};
		Assert.Equal(276, answer("ca"));
		Ca("-valid web.crt");
		Assert.Equal(0, answer("ca"));
		Assert.Equal(0, answer("responder"));
		Assert.Equal(276, answer("stranger"));
		Ca("-revoke web.crt");
		Assert.Equal(275, answer("ca"));
	}

	[Fact]
	public void CheckCrlBelievesOnlyACurrentList() {
		CertificateManager manager = ServedLeaf();
		Ca("-revoke web.crt");
		Ca("-gencrl -crldays 1 -out served");
		Assert.Equal(275, Check(manager, "CheckCRL"));
		Ca("-gencrl -crl_lastupdate 200101000000Z -crl_nextupdate 200201000000Z -out served");
		Assert.Equal(276, Check(manager, "CheckCRL"));
	}

	[Fact]
	public void BerCodecReadsOnAfterAnIndefiniteValueAndWritesATaggedOid() {
		BerCodec reader = new BerCodec(new byte[] { 0x30, 0x80, 0x04, 0x01, 0x41, 0x00, 0x00, 0x04, 0x01, 0x42 });
		Assert.Equal(new byte[] { 0x41 }, reader.ReadValueBytes());
		Assert.Equal(new byte[] { 0x42 }, reader.ReadValueBytes());
		BerCodec writer = new BerCodec();
		writer.WriteOidWithTag("1.2.840", 0x88);
		Assert.Equal(new byte[] { 0x88, 0x03, 0x2A, 0x86, 0x48 }, writer.GetEncoded());
	}
}
