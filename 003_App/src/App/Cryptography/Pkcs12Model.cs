// The PKCS#12, PKCS#7, PKCS#8 and PKCS#1 structures Pkcs12Store and Pkcs7FileStore read, on BouncyCastle's ASN.1
// types; each L(byte[]) parses its structure, and a fault in the encoding is error 446 like BerCodec's.
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace App.Cryptography {
	/// <summary>One encoded value: C its content octets, agd its tag number, K() its whole encoding.</summary>
	sealed class Asn1Element {
		internal byte[] C = ConnectionBase.EmptyBytes;
		internal int agd;
		byte[] encoding = ConnectionBase.EmptyBytes;
		internal byte[] K() {
			return encoding;
		}
		internal static Asn1Element Of(Asn1Encodable value) {
			Asn1Element element = new Asn1Element();
			if (value == null)
				return element;
			element.encoding = value.ToAsn1Object().GetEncoded(Asn1Encodable.Der);
			BerCodec reader = new BerCodec(element.encoding);
			element.agd = element.encoding[0] & 0x1f;
			element.C = reader.ReadValueBytes();
			return element;
		}
	}

	/// <summary>An OBJECT IDENTIFIER in dotted form.</summary>
	sealed class OidValue {
		internal string C = "";
	}

	/// <summary>An INTEGER small enough for an int.</summary>
	sealed class IntValue {
		internal int J;
	}

	/// <summary>The octets of an OCTET STRING, or the unsigned big-endian bytes of an INTEGER.</summary>
	sealed class OctetStringValue {
		internal byte[] C = ConnectionBase.EmptyBytes;
		internal static OctetStringValue Of(byte[] data) {
			OctetStringValue value = new OctetStringValue();
			value.C = data;
			return value;
		}
		internal static OctetStringValue Of(DerInteger number) {
			return Of(number.Value.ToByteArrayUnsigned());
		}
	}

	/// <summary>An AlgorithmIdentifier: i the algorithm, s its parameters (null when absent).</summary>
	sealed class AlgorithmId {
		internal OidValue i = new OidValue();
		internal Asn1Element s;
		internal static AlgorithmId Of(AlgorithmIdentifier id) {
			AlgorithmId result = new AlgorithmId();
			result.i.C = id.Algorithm.Id;
			result.s = id.Parameters == null ? null : Asn1Element.Of(id.Parameters);
			return result;
		}
		internal AlgorithmIdentifier ToAsn1() {
			Asn1Encodable parameters = s != null ? Asn1Object.FromByteArray(s.K()) : i.C == "1.2.840.113549.1.1.1" ? DerNull.Instance : null;
			return new AlgorithmIdentifier(new DerObjectIdentifier(i.C), parameters);
		}
	}

	/// <summary>A content whose kind is told by its class: x.</summary>
	sealed class ContentValue {
		internal object x;
	}

	/// <summary>The attributes of a bag: c an ObjectList of Attribute.</summary>
	sealed class AttributeSet {
		internal ObjectList c = new ObjectList();
	}

	/// <summary>The values of an attribute.</summary>
	sealed class AttributeValues {
		readonly ObjectList values = new ObjectList();
		internal void Add(Asn1Element value) {
			values.Add(value);
		}
		internal Asn1Element L(int index) {
			return (Asn1Element)values[index];
		}
	}

	/// <summary>A PKCS#9 bag attribute: w its type, bgb its values.</summary>
	sealed class Attribute {
		internal OidValue w = new OidValue();
		internal AttributeValues bgb = new AttributeValues();
	}

	static class Asn1Reader {
		/// <summary>Runs a parse; a malformed encoding becomes error 446.</summary>
		internal static T Parse<T>(byte[] data, Func<Asn1Object, T> parse) {
			try {
				return parse(Asn1Object.FromByteArray(data));
			} catch (QuicException) {
				throw;
			} catch (Exception ex) {
				throw new QuicException(ex, 446, "Error decoding.");
			}
		}
	}

	/// <summary>A PFX: f its authSafe content.</summary>
	sealed class AuthSafeReader {
		internal ContentInfoReader f;
		internal void L(byte[] data) {
			f = Asn1Reader.Parse(data, value => ContentInfoReader.Of(Org.BouncyCastle.Asn1.Pkcs.Pfx.GetInstance(value).AuthSafe));
		}
	}

	/// <summary>A PKCS#7 ContentInfo; g.x is DataContent, EnvelopedDataContent (encrypted data) or SignedDataContent, else null.</summary>
	sealed class ContentInfoReader {
		internal ContentValue g = new ContentValue();
		internal void L(byte[] data) {
			g = Asn1Reader.Parse(data, value => Of(Org.BouncyCastle.Asn1.Pkcs.ContentInfo.GetInstance(value))).g;
		}
		internal static ContentInfoReader Of(Org.BouncyCastle.Asn1.Pkcs.ContentInfo info) {
			ContentInfoReader reader = new ContentInfoReader();
			string type = info.ContentType.Id;
			if (type == "1.2.840.113549.1.7.1") {
				DataContent data = new DataContent();
				data.C = Asn1OctetString.GetInstance(info.Content).GetOctets();
				reader.g.x = data;
			} else if (type == "1.2.840.113549.1.7.6") {
				EnvelopedDataContent encrypted = new EnvelopedDataContent();
				Org.BouncyCastle.Asn1.Pkcs.EncryptedData content = Org.BouncyCastle.Asn1.Pkcs.EncryptedData.GetInstance(info.Content);
				encrypted.o.bgp = AlgorithmId.Of(content.EncryptionAlgorithm);
				encrypted.o.p.C = content.Content.GetOctets();
				reader.g.x = encrypted;
			} else if (type == "1.2.840.113549.1.7.2") {
				SignedDataContent signed = new SignedDataContent();
				Asn1Set certificates = Org.BouncyCastle.Asn1.Pkcs.SignedData.GetInstance(info.Content).Certificates;
				for (int i = 0; certificates != null && i < certificates.Count; i++) {
					X509Cert certificate = new X509Cert();
					certificate.L(certificates[i].ToAsn1Object().GetEncoded(Asn1Encodable.Der));
					signed.o.Add(certificate);
				}
				reader.g.x = signed;
			}
			return reader;
		}
	}

	/// <summary>id-data: C the octets.</summary>
	sealed class DataContent {
		internal byte[] C = ConnectionBase.EmptyBytes;
	}

	/// <summary>The encrypted content of an EncryptedData: bgp the algorithm, p the encrypted octets.</summary>
	sealed class EncryptedContentValue {
		internal AlgorithmId bgp = new AlgorithmId();
		internal OctetStringValue p = new OctetStringValue();
	}

	/// <summary>id-encryptedData: o its encrypted content.</summary>
	sealed class EnvelopedDataContent {
		internal EncryptedContentValue o = new EncryptedContentValue();
	}

	/// <summary>Parsed items in order: w() the count, L(i) the i-th.</summary>
	class ItemList {
		protected readonly ObjectList items = new ObjectList();
		internal int w() {
			return items.Count;
		}
		internal object L(int index) {
			return items[index];
		}
	}

	/// <summary>The certificates of a SignedData: X509Cert items.</summary>
	sealed class CertificateSet : ItemList {
		internal void Add(X509Cert certificate) {
			items.Add(certificate);
		}
	}

	/// <summary>id-signedData: o its certificate set.</summary>
	sealed class SignedDataContent {
		internal CertificateSet o = new CertificateSet();
	}

	/// <summary>The AuthenticatedSafe: a sequence of ContentInfo.</summary>
	sealed class SafeContentsList : ItemList {
		internal void L(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			foreach (Asn1Encodable item in sequence)
				items.Add(ContentInfoReader.Of(Org.BouncyCastle.Asn1.Pkcs.ContentInfo.GetInstance(item)));
		}
	}

	/// <summary>SafeContents: a sequence of SafeBag.</summary>
	sealed class SafeBagList : ItemList {
		internal void L(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			foreach (Asn1Encodable item in sequence)
				items.Add(SafeBagItem.Of(Asn1Sequence.GetInstance(item)));
		}
	}

	/// <summary>A SafeBag: p.x is X509CertBag, EncryptedKeyBag or PlainKeyBag (null for other bags), w its attributes.</summary>
	sealed class SafeBagItem {
		internal ContentValue p = new ContentValue();
		internal AttributeSet w = new AttributeSet();
		internal static SafeBagItem Of(Asn1Sequence bag) {
			SafeBagItem item = new SafeBagItem();
			string type = DerObjectIdentifier.GetInstance(bag[0]).Id;
			Asn1Object value = Asn1TaggedObject.GetInstance(bag[1]).GetExplicitBaseObject().ToAsn1Object();
			if (type == "1.2.840.113549.1.12.10.1.3") {
				Asn1Sequence certBag = Asn1Sequence.GetInstance(value);
				X509CertBag cert = new X509CertBag();
				cert.w.C = DerObjectIdentifier.GetInstance(certBag[0]).Id;
				cert.bgj.x = OctetStringValue.Of(Asn1OctetString.GetInstance(Asn1TaggedObject.GetInstance(certBag[1]).GetExplicitBaseObject()).GetOctets());
				item.p.x = cert;
			} else if (type == "1.2.840.113549.1.12.10.1.2") {
				Org.BouncyCastle.Asn1.Pkcs.EncryptedPrivateKeyInfo info = Org.BouncyCastle.Asn1.Pkcs.EncryptedPrivateKeyInfo.GetInstance(value);
				EncryptedKeyBag key = new EncryptedKeyBag();
				key.w = AlgorithmId.Of(info.EncryptionAlgorithm);
				key.bgh.C = info.GetEncryptedData();
				item.p.x = key;
			} else if (type == "1.2.840.113549.1.12.10.1.1") {
				PlainKeyBag key = new PlainKeyBag();
				key.L(value.GetEncoded(Asn1Encodable.Der));
				item.p.x = key;
			}
			if (bag.Count > 2)
				foreach (Asn1Encodable entry in Asn1Set.GetInstance(bag[2])) {
					Asn1Sequence pair = Asn1Sequence.GetInstance(entry);
					Attribute attribute = new Attribute();
					attribute.w.C = DerObjectIdentifier.GetInstance(pair[0]).Id;
					foreach (Asn1Encodable attributeValue in Asn1Set.GetInstance(pair[1]))
						attribute.bgb.Add(Asn1Element.Of(attributeValue));
					item.w.c.Add(attribute);
				}
			return item;
		}
	}

	/// <summary>A CertBag: w the certificate type, bgj.x its OctetStringValue.</summary>
	sealed class X509CertBag {
		internal OidValue w = new OidValue();
		internal ContentValue bgj = new ContentValue();
	}

	/// <summary>A PKCS8ShroudedKeyBag: w the encryption algorithm, bgh the encrypted PrivateKeyInfo.</summary>
	sealed class EncryptedKeyBag {
		internal AlgorithmId w = new AlgorithmId();
		internal OctetStringValue bgh = new OctetStringValue();
	}

	/// <summary>A PKCS#8 PrivateKeyInfo: w version, bgc algorithm, bgd the private key octets, bgf the encoded [1] public key (or null).</summary>
	class PrivateKeyInfo {
		internal IntValue w = new IntValue();
		internal AlgorithmId bgc = new AlgorithmId();
		internal OctetStringValue bgd = new OctetStringValue();
		internal byte[] bgf;
		internal void L(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			w.J = DerInteger.GetInstance(sequence[0]).IntValueExact;
			bgc = AlgorithmId.Of(AlgorithmIdentifier.GetInstance(sequence[1]));
			bgd.C = Asn1OctetString.GetInstance(sequence[2]).GetOctets();
			bgf = null;
			for (int i = 3; i < sequence.Count; i++)
				if (Asn1TaggedObject.GetInstance(sequence[i]).TagNo == 1)
					bgf = sequence[i].ToAsn1Object().GetEncoded(Asn1Encodable.Der);
		}
		internal byte[] K() {
			Asn1EncodableVector items = new Asn1EncodableVector(new DerInteger(w.J), bgc.ToAsn1(), new DerOctetString(bgd.C));
			if (bgf != null && bgf.Length > 0)
				items.Add(Asn1Object.FromByteArray(bgf));
			return new DerSequence(items).GetEncoded(Asn1Encodable.Der);
		}
	}

	/// <summary>A KeyBag: an unencrypted PrivateKeyInfo.</summary>
	sealed class PlainKeyBag : PrivateKeyInfo {
	}

	/// <summary>pkcs-12PbeParams: w the salt, bgi the iteration count.</summary>
	sealed class Pkcs12PbeParams {
		internal OctetStringValue w = new OctetStringValue();
		internal IntValue bgi = new IntValue();
		internal void L(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			w.C = Asn1OctetString.GetInstance(sequence[0]).GetOctets();
			bgi.J = DerInteger.GetInstance(sequence[1]).IntValueExact;
		}
	}

	/// <summary>A PKCS#1 RSAPrivateKey: bhk n, bhl e, D d, J p, Prime2 q, r dp, F dq, B qinv.</summary>
	sealed class RsaKeyFields {
		internal OctetStringValue bhk, bhl, D, J, Prime2, r, F, B;
		internal void L(byte[] data) {
			Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure key = Asn1Reader.Parse(data, Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure.GetInstance);
			bhk = Of(key.Modulus);
			bhl = Of(key.PublicExponent);
			D = Of(key.PrivateExponent);
			J = Of(key.Prime1);
			Prime2 = Of(key.Prime2);
			r = Of(key.Exponent1);
			F = Of(key.Exponent2);
			B = Of(key.Coefficient);
		}
		static OctetStringValue Of(Org.BouncyCastle.Math.BigInteger value) {
			return OctetStringValue.Of(value.ToByteArrayUnsigned());
		}
	}

	/// <summary>DSA domain parameters: w p, bhq q, D g.</summary>
	sealed class DsaKeyParams {
		internal OctetStringValue w, bhq, D;
		internal void L(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			w = OctetStringValue.Of(DerInteger.GetInstance(sequence[0]));
			bhq = OctetStringValue.Of(DerInteger.GetInstance(sequence[1]));
			D = OctetStringValue.Of(DerInteger.GetInstance(sequence[2]));
		}
	}

	/// <summary>A DSA private key: the INTEGER x as C.</summary>
	sealed class DsaPrivateKey {
		internal byte[] C = ConnectionBase.EmptyBytes;
		internal void L(byte[] data) {
			C = Asn1Reader.Parse(data, DerInteger.GetInstance).Value.ToByteArrayUnsigned();
		}
	}

	/// <summary>An X.509 certificate as parsed: L parses the DER, w() gives it back.</summary>
	sealed class X509Cert {
		byte[] encoded = ConnectionBase.EmptyBytes;
		internal X509CertificateStructure Structure;
		internal void L(byte[] data) {
			Structure = Asn1Reader.Parse(data, X509CertificateStructure.GetInstance);
			encoded = Structure.GetEncoded(Asn1Encodable.Der);
		}
		internal byte[] w() {
			return encoded;
		}
		internal static X509Cert Parse(byte[] data) {
			X509Cert certificate = new X509Cert();
			certificate.L(data);
			return certificate;
		}
	}
}
