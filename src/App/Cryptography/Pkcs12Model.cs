// The PKCS#12, PKCS#7, PKCS#8 and PKCS#1 structures Pkcs12Store and Pkcs7FileStore read, on BouncyCastle's ASN.1
// types; each Decode(byte[]) parses its structure, and a fault in the encoding is error 446 like BerCodec's.
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace App.Cryptography {
	/// <summary>One encoded value: Content its content octets, Tag its tag number, GetEncoding() its whole encoding.</summary>
	sealed class Asn1Element {
		internal byte[] Content = ConnectionBase.EmptyBytes;
		internal int Tag;
		byte[] encoding = ConnectionBase.EmptyBytes;
		internal byte[] GetEncoding() {
			return encoding;
		}
		internal static Asn1Element Of(Asn1Encodable value) {
			Asn1Element element = new Asn1Element();
			if (value == null)
				return element;
			element.encoding = value.ToAsn1Object().GetEncoded(Asn1Encodable.Der);
			BerCodec reader = new BerCodec(element.encoding);
			element.Tag = element.encoding[0] & 0x1f;
			element.Content = reader.ReadValueBytes();
			return element;
		}
	}

	/// <summary>An OBJECT IDENTIFIER in dotted form.</summary>
	sealed class OidValue {
		internal string Value = "";
	}

	/// <summary>An INTEGER small enough for an int.</summary>
	sealed class IntValue {
		internal int Value;
	}

	/// <summary>The octets of an OCTET STRING, or the unsigned big-endian bytes of an INTEGER.</summary>
	sealed class OctetStringValue {
		internal byte[] Value = ConnectionBase.EmptyBytes;
		internal static OctetStringValue Of(byte[] data) {
			OctetStringValue value = new OctetStringValue();
			value.Value = data;
			return value;
		}
		internal static OctetStringValue Of(DerInteger number) {
			return Of(number.Value.ToByteArrayUnsigned());
		}
	}

	/// <summary>An AlgorithmIdentifier: Oid the algorithm, Parameters its parameters (null when absent).</summary>
	sealed class AlgorithmId {
		internal OidValue Oid = new OidValue();
		internal Asn1Element Parameters;
		internal static AlgorithmId Of(AlgorithmIdentifier id) {
			AlgorithmId result = new AlgorithmId();
			result.Oid.Value = id.Algorithm.Id;
			result.Parameters = id.Parameters == null ? null : Asn1Element.Of(id.Parameters);
			return result;
		}
		internal AlgorithmIdentifier ToAsn1() {
			Asn1Encodable parameters = Parameters != null ? Asn1Object.FromByteArray(Parameters.GetEncoding()) : Oid.Value == "1.2.840.113549.1.1.1" ? DerNull.Instance : null;
			return new AlgorithmIdentifier(new DerObjectIdentifier(Oid.Value), parameters);
		}
	}

	/// <summary>A content whose kind is told by its class: Value.</summary>
	sealed class ContentValue {
		internal object Value;
	}

	/// <summary>The attributes of a bag: Items an ObjectList of Attribute.</summary>
	sealed class AttributeSet {
		internal ObjectList Items = new ObjectList();
	}

	/// <summary>The values of an attribute.</summary>
	sealed class AttributeValues {
		readonly ObjectList values = new ObjectList();
		internal void Add(Asn1Element value) {
			values.Add(value);
		}
		internal Asn1Element ValueAt(int index) {
			return (Asn1Element)values[index];
		}
	}

	/// <summary>A PKCS#9 bag attribute: Type its type, Values its values.</summary>
	sealed class Attribute {
		internal OidValue Type = new OidValue();
		internal AttributeValues Values = new AttributeValues();
	}

	static class Asn1Reader {
		/// <summary>Runs a parse; a malformed encoding becomes error 446.</summary>
		internal static T Parse<T>(byte[] data, Func<Asn1Object, T> parse) {
			try {
				return parse(Asn1Object.FromByteArray(data));
			} catch (ErrorCodeException) {
				throw;
			} catch (Exception ex) {
				throw new ErrorCodeException(ex, 446, "Error decoding.");
			}
		}
	}

	/// <summary>A PFX: AuthSafe its authSafe content.</summary>
	sealed class AuthSafeReader {
		internal ContentInfoReader AuthSafe;
		internal void Decode(byte[] data) {
			AuthSafe = Asn1Reader.Parse(data, value => ContentInfoReader.Of(Org.BouncyCastle.Asn1.Pkcs.Pfx.GetInstance(value).AuthSafe));
		}
	}

	/// <summary>A PKCS#7 ContentInfo; Content.Value is DataContent, EncryptedDataContent (encrypted data) or SignedDataContent, else null.</summary>
	sealed class ContentInfoReader {
		internal ContentValue Content = new ContentValue();
		internal void Decode(byte[] data) {
			Content = Asn1Reader.Parse(data, value => Of(Org.BouncyCastle.Asn1.Pkcs.ContentInfo.GetInstance(value))).Content;
		}
		internal static ContentInfoReader Of(Org.BouncyCastle.Asn1.Pkcs.ContentInfo info) {
			ContentInfoReader reader = new ContentInfoReader();
			string type = info.ContentType.Id;
			if (type == "1.2.840.113549.1.7.1") {
				DataContent data = new DataContent();
				data.Octets = Asn1OctetString.GetInstance(info.Content).GetOctets();
				reader.Content.Value = data;
			} else if (type == "1.2.840.113549.1.7.6") {
				EncryptedDataContent encrypted = new EncryptedDataContent();
				Org.BouncyCastle.Asn1.Pkcs.EncryptedData content = Org.BouncyCastle.Asn1.Pkcs.EncryptedData.GetInstance(info.Content);
				encrypted.EncryptedContentInfo.Algorithm = AlgorithmId.Of(content.EncryptionAlgorithm);
				encrypted.EncryptedContentInfo.EncryptedContent.Value = content.Content.GetOctets();
				reader.Content.Value = encrypted;
			} else if (type == "1.2.840.113549.1.7.2") {
				SignedDataContent signed = new SignedDataContent();
				Asn1Set certificates = Org.BouncyCastle.Asn1.Pkcs.SignedData.GetInstance(info.Content).Certificates;
				for (int i = 0; certificates != null && i < certificates.Count; i++) {
					X509Cert certificate = new X509Cert();
					certificate.Decode(certificates[i].ToAsn1Object().GetEncoded(Asn1Encodable.Der));
					signed.Certificates.Add(certificate);
				}
				reader.Content.Value = signed;
			}
			return reader;
		}
	}

	/// <summary>id-data: Octets the octets.</summary>
	sealed class DataContent {
		internal byte[] Octets = ConnectionBase.EmptyBytes;
	}

	/// <summary>The encrypted content of an EncryptedData: Algorithm the algorithm, EncryptedContent the encrypted octets.</summary>
	sealed class EncryptedContentValue {
		internal AlgorithmId Algorithm = new AlgorithmId();
		internal OctetStringValue EncryptedContent = new OctetStringValue();
	}

	/// <summary>id-encryptedData: EncryptedContentInfo its encrypted content.</summary>
	sealed class EncryptedDataContent {
		internal EncryptedContentValue EncryptedContentInfo = new EncryptedContentValue();
	}

	/// <summary>Parsed items in order: GetCount() the count, ItemAt(i) the i-th.</summary>
	class ItemList {
		protected readonly ObjectList items = new ObjectList();
		internal int GetCount() {
			return items.Count;
		}
		internal object ItemAt(int index) {
			return items[index];
		}
	}

	/// <summary>The certificates of a SignedData: X509Cert items.</summary>
	sealed class CertificateSet : ItemList {
		internal void Add(X509Cert certificate) {
			items.Add(certificate);
		}
	}

	/// <summary>id-signedData: Certificates its certificate set.</summary>
	sealed class SignedDataContent {
		internal CertificateSet Certificates = new CertificateSet();
	}

	/// <summary>The AuthenticatedSafe: a sequence of ContentInfo.</summary>
	sealed class SafeContentsList : ItemList {
		internal void Decode(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			foreach (Asn1Encodable item in sequence)
				items.Add(ContentInfoReader.Of(Org.BouncyCastle.Asn1.Pkcs.ContentInfo.GetInstance(item)));
		}
	}

	/// <summary>SafeContents: a sequence of SafeBag.</summary>
	sealed class SafeBagList : ItemList {
		internal void Decode(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			foreach (Asn1Encodable item in sequence)
				items.Add(SafeBagItem.Of(Asn1Sequence.GetInstance(item)));
		}
	}

	/// <summary>A SafeBag: BagValue.Value is X509CertBag, EncryptedKeyBag or PlainKeyBag (null for other bags), Attributes its attributes.</summary>
	sealed class SafeBagItem {
		internal ContentValue BagValue = new ContentValue();
		internal AttributeSet Attributes = new AttributeSet();
		internal static SafeBagItem Of(Asn1Sequence bag) {
			SafeBagItem item = new SafeBagItem();
			string type = DerObjectIdentifier.GetInstance(bag[0]).Id;
			Asn1Object value = Asn1TaggedObject.GetInstance(bag[1]).GetExplicitBaseObject().ToAsn1Object();
			if (type == "1.2.840.113549.1.12.10.1.3") {
				Asn1Sequence certBag = Asn1Sequence.GetInstance(value);
				X509CertBag cert = new X509CertBag();
				cert.CertId.Value = DerObjectIdentifier.GetInstance(certBag[0]).Id;
				cert.CertValue.Value = OctetStringValue.Of(Asn1OctetString.GetInstance(Asn1TaggedObject.GetInstance(certBag[1]).GetExplicitBaseObject()).GetOctets());
				item.BagValue.Value = cert;
			} else if (type == "1.2.840.113549.1.12.10.1.2") {
				Org.BouncyCastle.Asn1.Pkcs.EncryptedPrivateKeyInfo info = Org.BouncyCastle.Asn1.Pkcs.EncryptedPrivateKeyInfo.GetInstance(value);
				EncryptedKeyBag key = new EncryptedKeyBag();
				key.Algorithm = AlgorithmId.Of(info.EncryptionAlgorithm);
				key.EncryptedData.Value = info.GetEncryptedData();
				item.BagValue.Value = key;
			} else if (type == "1.2.840.113549.1.12.10.1.1") {
				PlainKeyBag key = new PlainKeyBag();
				key.Decode(value.GetEncoded(Asn1Encodable.Der));
				item.BagValue.Value = key;
			}
			if (bag.Count > 2)
				foreach (Asn1Encodable entry in Asn1Set.GetInstance(bag[2])) {
					Asn1Sequence pair = Asn1Sequence.GetInstance(entry);
					Attribute attribute = new Attribute();
					attribute.Type.Value = DerObjectIdentifier.GetInstance(pair[0]).Id;
					foreach (Asn1Encodable attributeValue in Asn1Set.GetInstance(pair[1]))
						attribute.Values.Add(Asn1Element.Of(attributeValue));
					item.Attributes.Items.Add(attribute);
				}
			return item;
		}
	}

	/// <summary>A CertBag: CertId the certificate type, CertValue.Value its OctetStringValue.</summary>
	sealed class X509CertBag {
		internal OidValue CertId = new OidValue();
		internal ContentValue CertValue = new ContentValue();
	}

	/// <summary>A PKCS8ShroudedKeyBag: Algorithm the encryption algorithm, EncryptedData the encrypted PrivateKeyInfo.</summary>
	sealed class EncryptedKeyBag {
		internal AlgorithmId Algorithm = new AlgorithmId();
		internal OctetStringValue EncryptedData = new OctetStringValue();
	}

	/// <summary>A PKCS#8 PrivateKeyInfo: Version version, Algorithm algorithm, PrivateKey the private key octets, PublicKey the encoded [1] public key (or null).</summary>
	class PrivateKeyInfo {
		internal IntValue Version = new IntValue();
		internal AlgorithmId Algorithm = new AlgorithmId();
		internal OctetStringValue PrivateKey = new OctetStringValue();
		internal byte[] PublicKey;
		internal void Decode(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			Version.Value = DerInteger.GetInstance(sequence[0]).IntValueExact;
			Algorithm = AlgorithmId.Of(AlgorithmIdentifier.GetInstance(sequence[1]));
			PrivateKey.Value = Asn1OctetString.GetInstance(sequence[2]).GetOctets();
			PublicKey = null;
			for (int i = 3; i < sequence.Count; i++)
				if (Asn1TaggedObject.GetInstance(sequence[i]).TagNo == 1)
					PublicKey = sequence[i].ToAsn1Object().GetEncoded(Asn1Encodable.Der);
		}
		internal byte[] Encode() {
			Asn1EncodableVector items = new Asn1EncodableVector(new DerInteger(Version.Value), Algorithm.ToAsn1(), new DerOctetString(PrivateKey.Value));
			if (PublicKey != null && PublicKey.Length > 0)
				items.Add(Asn1Object.FromByteArray(PublicKey));
			return new DerSequence(items).GetEncoded(Asn1Encodable.Der);
		}
	}

	/// <summary>A KeyBag: an unencrypted PrivateKeyInfo.</summary>
	sealed class PlainKeyBag : PrivateKeyInfo {
	}

	/// <summary>pkcs-12PbeParams: Salt the salt, Iterations the iteration count.</summary>
	sealed class Pkcs12PbeParams {
		internal OctetStringValue Salt = new OctetStringValue();
		internal IntValue Iterations = new IntValue();
		internal void Decode(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			Salt.Value = Asn1OctetString.GetInstance(sequence[0]).GetOctets();
			Iterations.Value = DerInteger.GetInstance(sequence[1]).IntValueExact;
		}
	}

	/// <summary>A PKCS#1 RSAPrivateKey: Modulus n, PublicExponent e, PrivateExponent d, Prime1 p, Prime2 q, Exponent1 dp, Exponent2 dq, Coefficient qinv.</summary>
	sealed class RsaKeyFields {
		internal OctetStringValue Modulus, PublicExponent, PrivateExponent, Prime1, Prime2, Exponent1, Exponent2, Coefficient;
		internal void Decode(byte[] data) {
			Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure key = Asn1Reader.Parse(data, Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure.GetInstance);
			Modulus = Of(key.Modulus);
			PublicExponent = Of(key.PublicExponent);
			PrivateExponent = Of(key.PrivateExponent);
			Prime1 = Of(key.Prime1);
			Prime2 = Of(key.Prime2);
			Exponent1 = Of(key.Exponent1);
			Exponent2 = Of(key.Exponent2);
			Coefficient = Of(key.Coefficient);
		}
		static OctetStringValue Of(Org.BouncyCastle.Math.BigInteger value) {
			return OctetStringValue.Of(value.ToByteArrayUnsigned());
		}
	}

	/// <summary>DSA domain parameters: P p, Q q, G g.</summary>
	sealed class DsaKeyParams {
		internal OctetStringValue P, Q, G;
		internal void Decode(byte[] data) {
			Asn1Sequence sequence = Asn1Reader.Parse(data, Asn1Sequence.GetInstance);
			P = OctetStringValue.Of(DerInteger.GetInstance(sequence[0]));
			Q = OctetStringValue.Of(DerInteger.GetInstance(sequence[1]));
			G = OctetStringValue.Of(DerInteger.GetInstance(sequence[2]));
		}
	}

	/// <summary>A DSA private key: the INTEGER x as X.</summary>
	sealed class DsaPrivateKey {
		internal byte[] X = ConnectionBase.EmptyBytes;
		internal void Decode(byte[] data) {
			X = Asn1Reader.Parse(data, DerInteger.GetInstance).Value.ToByteArrayUnsigned();
		}
	}

	/// <summary>An X.509 certificate as parsed: Decode parses the DER, GetEncoded() gives it back.</summary>
	sealed class X509Cert {
		byte[] encoded = ConnectionBase.EmptyBytes;
		internal X509CertificateStructure Structure;
		internal void Decode(byte[] data) {
			Structure = Asn1Reader.Parse(data, X509CertificateStructure.GetInstance);
			encoded = Structure.GetEncoded(Asn1Encodable.Der);
		}
		internal byte[] GetEncoded() {
			return encoded;
		}
		internal static X509Cert Parse(byte[] data) {
			X509Cert certificate = new X509Cert();
			certificate.Decode(data);
			return certificate;
		}
	}
}
