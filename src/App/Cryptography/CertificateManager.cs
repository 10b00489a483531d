/*
 * Manages certificate settings and certificate store operations for a connection. ApplyOption maps
 * named get/set settings onto fields, onto the current Certificate, or onto a pending list of
 * custom extensions used when no certificate is set; any name it does not recognise goes to the
 * base class. EnumerateCurrentUserStores, EnumerateLocalMachineStores, ListCertificates and
 * CheckCertificateStatus each put a new StringWriter in the shared output field before writing.
 * Lines then reach that writer through WriteLine, LogCertificate, LogCertificateDetails or
 * LogEvent, which also pass each line to the optional listener, and the writer's text is returned.
 * On Windows outside managed mode, native calls and the enumeration callback do the work;
 * otherwise registry reads, file-based stores, a platform trust check or cached CA bundle files
 * take their place.
 */
namespace App.Cryptography {

using System;
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;

internal sealed class CertificateManager : ConnectionBase{

/// <summary>
/// Created in the constructor only when not in managed mode and running on Windows NT. Keeping the
/// delegate in a field keeps it reachable for the garbage collector while native code holds it
/// during EnumSystemStore.
/// </summary>
private CryptoApi.StoreEnumCallback storeCallback;
/// <summary>
/// The constructor's ResetState replaces this initial instance with null, so every reader must
/// check for null. When it is non-null, the extension settings edit it directly instead of
/// customExtensions.
/// </summary>
private Certificate  certificate = new Certificate();
/// <summary>
/// Refreshed by SetCertificate whenever a non-null certificate is assigned; assigning null leaves
/// the previous list in place.
/// </summary>
private ObjectList  certificateExtensions = new ObjectList();
/// <summary>
/// Pending extensions used when no certificate is set. SetExtension and GetExtension address
/// entries by OID, and the CertCustomExtension* settings address them by index.
/// </summary>
private ObjectList  customExtensions = new ObjectList();
private int keyLength = 2048;
/// <summary>
/// Default for the ImportCertAction setting; ApplyOption stores and returns it without checking its
/// range.
/// </summary>
private int  importCertAction = 3;
private int  importCertStoreType = 99;
/// <summary>
/// Replaced by 1 in ResetState during construction; SetKeyType accepts only 1 or 2 after that.
/// </summary>
private int  keyType = 0;
/// <summary>
/// ResetState sets this to 65537, so 0 is never the value after construction.
/// </summary>
private int  publicExponent = 0;
private int  storeType = 0;
private int validityDays = 365;
private int  validityOffset = 0;
private string certComment = "";
private string certSubject = "";
private string  keyContainer = "";
private string signatureAlgorithm = "SHA256";
private string  publicKeyAlgorithm = "";
private string  storePassword = "";
private string cryptoProvider = "Microsoft Base Cryptographic Provider v1.0";
private bool   replaceKey = false;
/// <summary>
/// Read by the store that OpenStore picks for storeType, or read as UTF-8 text by the PKCS11 branch
/// of ListCertificates. ResetState restores this same default.
/// </summary>
private byte[] storeContent = PacketUtil.ToBytes("MY");
/// <summary>
/// Starts empty. The ExportedCert and SavedCert settings return it, encoding it first when it holds
/// binary data.
/// </summary>
private byte[] exportedCert = ConnectionBase.EmptyBytes;
private bool   encodeExportedCert = false;
/// <summary>
/// A semicolon-separated list of CA bundle files, tried in order by CheckCertificateStatus on Unix
/// when no platform trust framework is available. Paths whose file does not exist are skipped.
/// </summary>
private string caFilePaths = "/etc/ssl/ca-bundle.pem;/etc/pki/tls/certs/ca-bundle.crt;/etc/ssl/certs/ca-certificates.crt;/etc/pki/tls/cacert.pem";
/// <summary>
/// Stays null until a listing or check method assigns a fresh writer, so text from an earlier call
/// never carries over into a later result.
/// </summary>
private System.IO.StringWriter output = null;
private ICertificateListener listener = null;
private string  requestSubjectAltNames = "";
private int  requestUsageFlags = 0;
private string requestExtendedKeyUsage = "";
public bool   ManagedMode = false;
private string exportFormat = "PFX";
private string certificateOutputFormat = "PEM";
private bool   exportFormatSet = true;
private bool   jwkExportX5C = false;
private KeyCollection  keys = new KeyCollection();
/// <summary>
/// LogWithLevel forwards only messages whose level is at most this value. LogCertificateFile needs
/// 3 or higher before it logs anything.
/// </summary>
private int  logLevel = 1;
private bool   searchMachineStore = true;
/// <summary>
/// Created on first use by the PKCS11DllPath setting and closed, but kept, by ResetState. The other
/// PKCS11 settings return "" while it is null.
/// </summary>
private Pkcs11Session pkcs11 = null;
/// <summary>
/// A static cache shared by every instance, mapping a CA bundle path to its loaded store. All reads
/// and writes happen while holding a lock on the table itself.
/// </summary>
private static System.Collections.Hashtable storeCache = new System.Collections.Hashtable();
/// <summary>
/// Fingerprint records the bundle file's LastWriteTime at load time. The cached Store is reused
/// only while the file still reports that same time.
/// </summary>
private sealed class StoreCacheEntry{
	public PkcsStoreBase Store;
	public long Fingerprint;
	public StoreCacheEntry() { }
}
/// <summary>
/// All three conditions must hold. ManagedMode is a public field, so the result can change after
/// construction.
/// </summary>
internal bool CanUseNativeStore(){
	return ConnectionBase.IsWindowsNT() && ConnectionBase.UseNativeApi && !ManagedMode;
}
private void InitializeStoreCallback(){
	storeCallback = new CryptoApi.StoreEnumCallback(OnStoreEnumerated);
}
internal CertificateManager (object events, object owner): this(events, owner, false) {}
/// <summary>
/// The listener is set only when events implements ICertificateListener; otherwise the callbacks
/// are skipped and text goes only to output. ResetState runs last so its defaults override the
/// field initialisers, leaving keyType at 1 and certificate at null.
/// </summary>
internal CertificateManager (object events, object owner, bool managedMode): base(owner){
	if (events is ICertificateListener) {
		listener = (ICertificateListener) events;
	}
	ManagedMode = managedMode;
	if (!managedMode && ConnectionBase.IsWindowsNT()) {
		InitializeStoreCallback();
	}
	ResetState();
}
/// <summary>
/// Assigning null clears the certificate but keeps certificateExtensions as they were.
/// </summary>
internal void SetCertificate(Certificate value){
	certificate = value;
	if (value != null) {
		certificateExtensions = value.GetExtensions();
	}
}
internal void SetStoreType(int value){
	storeType = value;
}
/// <summary>
/// value must not be null, because its Length is read before the range overload runs.
/// </summary>
internal void SetStoreContent(byte[] value){
	SetStoreContent(value, 0, value.Length);
}
internal void SetStoreContent(byte[] value, int offset, int length){
	storeContent = PacketUtil.SubArray(value, offset, length);
}
internal void SetStorePassword(string value){
	storePassword = value;
}
internal int ValidityDays(){
	return validityDays;
}
internal void SetValidityDays(int value){
	validityDays = value;
}
internal int KeyLength(){
	return keyLength;
}
internal void SetKeyLength(int value){
	keyLength = value;
}
internal int KeyType(){
	return keyType;
}
internal void SetKeyType(int value){
	// Any value other than 1 or 2 is rejected with error 202, and keyType keeps its old value.
	if (value != 2 && value != 1) {
		throw new ErrorCodeException(202, "KeyType must be either 1 or 2.");
	}
	keyType = value;
}
internal string CryptoProvider(){
	return cryptoProvider;
}
internal void SetCryptoProvider(string value){
	cryptoProvider = value;
}
/// <summary>
/// A null value becomes "" before encoding. ResetState seeds this with the current tick count, so
/// each reset produces a time-based container name.
/// </summary>
internal void SetKeyContainer(string value){
	if (value == null) {
		value = "";
	}
	keyContainer = PacketUtil.Encode(8, value);
}
internal void SetSignatureAlgorithm(string value){
	// A null value becomes "", so SignatureAlgorithm never returns null; PublicKeyAlgorithm
	// follows the same rule.
	signatureAlgorithm = (value != null) ? value : "";
}
internal string SignatureAlgorithm(){
	return signatureAlgorithm;
}
internal void SetPublicKeyAlgorithm(string value){
	publicKeyAlgorithm = (value != null) ? value : "";
}
internal string PublicKeyAlgorithm(){
	return publicKeyAlgorithm;
}
internal void SetCaFilePaths(string value){
	caFilePaths = value;
}
/// <summary>
/// Each branch matches one setting name. A get request returns the current value as text, while a
/// set request parses and stores the value and then falls through to return "". Integers are
/// rendered by string concatenation and booleans as "True" or "False". Branches written as name
/// &amp;&amp; IsGetRequest are read-only: a set request for such a name matches none of them and
/// ends in base.ApplyOption, whose result is returned.
/// </summary>
protected internal override string ApplyOption(ConfigRequest setting){
	byte[] extensionValue;
	bool editable;
	if (setting.NameEquals("CertValidityTime")) {
		if (setting.IsGetRequest()) {
			return "" + ValidityDays();
		}
		SetValidityDays(setting.ParseInt());
	} else if (setting.NameEquals("CertValidityOffset")) {
		if (setting.IsGetRequest()) {
			return "" + validityOffset;
		}
		validityOffset = setting.ParseInt();
	} else if (setting.NameEquals("CertKeyLength")) {
		if (setting.IsGetRequest()) {
			return "" + KeyLength();
		}
		SetKeyLength(setting.ParseInt());
	} else if (setting.NameEquals("CSP")) {
		if (setting.IsGetRequest()) {
			return CryptoProvider();
		}
		SetCryptoProvider(setting.GetValueText());
	} else if (setting.NameEquals("CertKeyType")) {
		if (setting.IsGetRequest()) {
			return "" + KeyType();
		}
		SetKeyType(setting.ParseInt());
	} else if (setting.NameEquals("CertFriendlyName")) {
		if (setting.IsGetRequest() && certificate != null) {
			return certificate.GetFriendlyName();
		}
	} else if (setting.NameEquals("CertificateOutputFormat")) {
		if (setting.IsGetRequest()) {
			return certificateOutputFormat;
		}
		certificateOutputFormat = setting.GetValueText();
	} else if (setting.NameEquals("ExportFormat")) {
		if (setting.IsGetRequest()) {
			return exportFormat;
		}
		exportFormat = setting.GetValueText();
		exportFormatSet = true;
	} else if (setting.NameEquals("CertComment")) {
		if (setting.IsGetRequest()) {
			return certComment;
		}
		certComment = setting.GetValueText();
	} else if (setting.NameEquals("ImportCertAction")) {
		if (setting.IsGetRequest()) {
			return "" + importCertAction;
		}
		importCertAction = setting.ParseInt();
	} else if (setting.NameEquals("CertSignatureAlgorithm")) {
		if (setting.IsGetRequest()) {
			return SignatureAlgorithm();
		}
		SetSignatureAlgorithm(setting.GetValueText());
	} else if (setting.NameEquals("CertPublicKeyAlgorithm")) {
		if (setting.IsGetRequest()) {
			return PublicKeyAlgorithm();
		}
		SetPublicKeyAlgorithm(setting.GetValueText());
	} else if (setting.NameEquals("ReplaceKey")) {
		if (setting.IsGetRequest()) {
			return "" + replaceKey;
		}
		replaceKey = setting.ParseBool();
	} else if (setting.NameEquals("KeyFormat")) {
		if (setting.IsGetRequest()) {
			return "" + CertificateChecker.KeyFormat;
		}
		CertificateChecker.KeyFormat = setting.ParseInt();
	} else if (setting.NameEquals("RequestSubjectAltNames")) {
		if (setting.IsGetRequest()) {
			return requestSubjectAltNames;
		}
		requestSubjectAltNames = setting.GetValueText();
	} else if (setting.NameEquals("RequestUsageFlags")) {
		if (setting.IsGetRequest()) {
			return "" + requestUsageFlags;
		}
		requestUsageFlags = setting.ParseInt();
	} else if (setting.NameEquals("RequestExtendedKeyUsage")) {
		if (setting.IsGetRequest()) {
			return requestExtendedKeyUsage;
		}
		requestExtendedKeyUsage = setting.GetValueText();
	} else if (setting.NameEquals("CertUsageFlags")) {
		if (setting.IsGetRequest()) {
			extensionValue = certificate != null ? certificate.GetExtension("2.5.29.15") : GetExtension("2.5.29.15");
			return "" + CertificateChecker.DecodeKeyUsage(extensionValue);
		}
		if (certificate != null) {
			editable = certificate.IsEditable();
			try {
				certificate.SetEditable(true);
				certificate.SetUsageFlags(setting.ParseInt());
			} finally {
				certificate.SetEditable(editable);
			}
		} else {
			byte[] encoded = null;
			if (setting.ParseInt() != 0) {
				DerBitString bits = new DerBitString();
				bits.Value = PacketUtil.IntToBytes(setting.ParseInt(), 2);
				encoded = bits.Encode();
			}
			SetExtension("2.5.29.15", encoded);
		}
	} else if (setting.NameEquals("CertUsage")) {
		if (setting.IsGetRequest()) {
			extensionValue = certificate != null ? certificate.GetExtension("2.5.29.15") : GetExtension("2.5.29.15");
			return CertificateChecker.KeyUsageToString(CertificateChecker.DecodeKeyUsage(extensionValue));
		}
		if (certificate != null) {
			editable = certificate.IsEditable();
			try {
				certificate.SetEditable(true);
				certificate.SetUsage(setting.GetValueText());
			} finally {
				certificate.SetEditable(editable);
			}
		} else {
			byte[] encoded = null;
			int usage = CertificateChecker.KeyUsageFromString(setting.GetValueText());
			if (usage != 0) {
				DerBitString bits = new DerBitString();
				bits.Value = PacketUtil.IntToBytes(usage, 2);
				encoded = bits.Encode();
			}
			SetExtension("2.5.29.15", encoded);
		}
	} else if (setting.NameEquals("SubjectAltNames") || setting.NameEquals("CertSubjectAltNames")) {
		if (setting.IsGetRequest()) {
			extensionValue = certificate != null ? certificate.GetExtension("2.5.29.17") : GetExtension("2.5.29.17");
			return extensionValue == null ? "" : CertificateChecker.DecodeSubjectAltNames(extensionValue);
		}
		if (certificate != null) {
			editable = certificate.IsEditable();
			try {
				certificate.SetEditable(true);
				certificate.SetSubjectAltNames(setting.GetValueText());
			} finally {
				certificate.SetEditable(editable);
			}
		} else {
			byte[] encoded = PacketUtil.HasNoText(setting.GetValueText()) ? null : CertificateChecker.EncodeSubjectAltNames(setting.GetValueText()).Encode();
			SetExtension("2.5.29.17", encoded);
		}
	} else if (setting.NameEquals("CertExtendedKeyUsage")) {
		if (setting.IsGetRequest()) {
			extensionValue = certificate != null ? certificate.GetExtension("2.5.29.37") : GetExtension("2.5.29.37");
			return CertificateChecker.DecodeExtendedKeyUsage(extensionValue);
		}
		if (certificate != null) {
			editable = certificate.IsEditable();
			try {
				certificate.SetEditable(true);
				certificate.SetExtendedKeyUsage(setting.GetValueText());
			} finally {
				certificate.SetEditable(editable);
			}
		} else {
			byte[] encoded = PacketUtil.HasNoText(setting.GetValueText()) ? null : CertificateChecker.EncodeExtendedKeyUsage(setting.GetValueText());
			SetExtension("2.5.29.37", encoded);
		}
	} else if (setting.NameEquals("BasicConstraints")) {
		if (setting.IsGetRequest()) {
			extensionValue = certificate != null ? certificate.GetExtension("2.5.29.19") : GetExtension("2.5.29.19");
			string constraints;
			if (extensionValue != null) {
				constraints = PacketUtil.ToHex(extensionValue) ?? "";
			} else {
				constraints = "";
			}
			return constraints;
		}
		if (certificate != null) {
			editable = certificate.IsEditable();
			try {
				certificate.SetEditable(true);
				certificate.SetExtension("2.5.29.19", PacketUtil.FromHex(setting.GetValueText()));
			} finally {
				certificate.SetEditable(editable);
			}
		} else {
			SetExtension("2.5.29.19", PacketUtil.FromHex(setting.GetValueText()));
		}
	} else if (setting.NameEquals("CertIsGenerated") && setting.IsGetRequest()) {
		return "" + (certificate != null && certificate.IsGenerated());
	} else if (setting.NameEquals("ExportedCert")) {
		return PacketUtil.BytesToString(PacketUtil.IsBinary(exportedCert) ? PacketUtil.EncodeBytes(8, exportedCert) : exportedCert);
	} else if (setting.NameEquals("SavedCert") && setting.IsGetRequest()) {
		return PacketUtil.BytesToString(PacketUtil.IsBinary(exportedCert) ? PacketUtil.EncodeBytes(8, exportedCert) : exportedCert);
	} else if (setting.NameEquals("JWKAlgorithm")) {
		if (setting.IsGetRequest()) {
			return (certificate == null) ? "" : (string) DictionaryUtil.GetValue(certificate.GetProperties(), "JWK_2_alg");
		}
		if (certificate == null) {
			throw new ErrorCodeException(202, "Cert must be set before attempting to set this configuration setting.");
		}
		DictionaryUtil.SetEntry(certificate.GetProperties(), "JWK_2_alg", setting.GetValueText());
	} else if (setting.NameEquals("JWKKeyId")) {
		if (setting.IsGetRequest()) {
			return (certificate == null) ? "" : (string) DictionaryUtil.GetValue(certificate.GetProperties(), "JWK_2_kid");
		}
		if (certificate == null) {
			throw new ErrorCodeException(202, "Cert must be set before attempting to set this configuration setting.");
		}
		DictionaryUtil.SetEntry(certificate.GetProperties(), "JWK_2_kid", setting.GetValueText());
	} else if (setting.NameEquals("JWKKeyOps")) {
		if (setting.IsGetRequest()) {
			return (certificate == null) ? "" : (string) DictionaryUtil.GetValue(certificate.GetProperties(), "JWK_1_key_ops");
		}
		if (certificate == null) {
			throw new ErrorCodeException(202, "Cert must be set before attempting to set this configuration setting.");
		}
		DictionaryUtil.SetEntry(certificate.GetProperties(), "JWK_1_key_ops", setting.GetValueText());
	} else if (setting.NameEquals("JWKUse")) {
		if (setting.IsGetRequest()) {
			return (certificate == null) ? "" : (string) DictionaryUtil.GetValue(certificate.GetProperties(), "JWK_2_use");
		}
		if (certificate == null) {
			throw new ErrorCodeException(202, "Cert must be set before attempting to set this configuration setting.");
		}
		DictionaryUtil.SetEntry(certificate.GetProperties(), "JWK_2_use", setting.GetValueText());
	} else if (setting.NameEquals("JWKExportX5C")) {
		if (setting.IsGetRequest()) {
			return "" + jwkExportX5C;
		}
		jwkExportX5C = setting.ParseBool();
	} else if (setting.NameEquals("CACertFilePaths")) {
		if (setting.IsGetRequest()) {
			return caFilePaths;
		}
		caFilePaths = setting.GetValueText();
	} else if (setting.NameEquals("ImportCertFormat") && setting.IsGetRequest()) {
		return "";
	} else if (setting.NameEquals("CSRKey")) {
		if (setting.IsGetRequest()) {
			NamedKeyPair existing = keys.Find("CSRKey");
			return (existing == null) ? "" : CertificateChecker.ExportKey(existing);
		}
		NamedKeyPair key = new NamedKeyPair();
		try {
			CertificateChecker.ImportKey(key, setting.GetValueText());
		} catch (System.Exception ex) {
			throw new ErrorCodeException(202, "Invalid key: " + ErrorCodeException.MessageOf(ex));
		}
		if (!key.HasPrivateKey()) {
			throw new ErrorCodeException(202, "Invalid key. Private key is required.");
		}
		keys.Remove("CSRKey");
		key.SetName("CSRKey");
		keys.Add(key);
	} else if (setting.NameEquals("CreatedKey") && setting.IsGetRequest()) {
		if (!keys.HasKeys()) {
			return "";
		}
		return CertificateChecker.ExportPrivateKey(keys.LastKey(), "") + "\r\n" + CertificateChecker.ExportPublicKey(keys.LastKey());
	} else if (setting.NameEquals("LogLevel")) {
		if (setting.IsGetRequest()) {
			return "" + logLevel;
		}
		logLevel = setting.ParseInt();
	} else if (setting.NameEquals("EncodeExportedCert")) {
		if (setting.IsGetRequest()) {
			return "" + encodeExportedCert;
		}
		encodeExportedCert = setting.ParseBool();
	} else if (setting.NameEquals("ImportCertStoreType")) {
		if (setting.IsGetRequest()) {
			return "" + importCertStoreType;
		}
		importCertStoreType = setting.ParseInt();
	} else if (setting.NameEquals("CertCustomExtensionCount")) {
		if (setting.IsGetRequest()) {
			return "" + customExtensions.GetCount();
		}
		customExtensions.Clear();
		for (int i = 0; i < setting.ParseInt(); i++) {
			customExtensions.Add(new CertExtension());
		}
	} else if (setting.NameEquals("CertCustomExtensionCritical")) {
		// Addresses the entry at setting.Index() in customExtensions, as sized by
		// CertCustomExtensionCount. The OID and Value settings below use the same check and
		// lookup.
		if (setting.Index() > customExtensions.GetCount()) {
			throw new ErrorCodeException(202, "Index out of Extensions boundary");
		}
		CertExtension extension = (CertExtension) customExtensions.GetAt(setting.Index());
		if (setting.IsGetRequest()) {
			return "" + extension.IsCritical();
		}
		extension.SetCritical(setting.ParseBool());
	} else if (setting.NameEquals("CertCustomExtensionOID")) {
		if (setting.Index() > customExtensions.GetCount()) {
			throw new ErrorCodeException(202, "Index out of Extensions boundary");
		}
		CertExtension extension = (CertExtension) customExtensions.GetAt(setting.Index());
		if (setting.IsGetRequest()) {
			return extension.GetOid();
		}
		extension.SetOid(setting.GetValueText());
	} else if (setting.NameEquals("CertCustomExtensionValue")) {
		if (setting.Index() > customExtensions.GetCount()) {
			throw new ErrorCodeException(202, "Index out of Extensions boundary");
		}
		CertExtension extension = (CertExtension) customExtensions.GetAt(setting.Index());
		if (setting.IsGetRequest()) {
			// The value is exchanged as hex in both directions, matching the BasicConstraints
			// setting.
			return PacketUtil.ToHex(extension.GetValue());
		}
		extension.SetValue(PacketUtil.FromHex(setting.GetValueText()));
	} else if (setting.NameEquals("X509Algorithm") && setting.IsGetRequest()) {
		if (certificate != null) {
			return certificate.GetX509Algorithm();
		}
	} else if (setting.NameEquals("X509SignatureAlgorithm") && setting.IsGetRequest()) {
		if (certificate != null) {
			return certificate.GetX509SignatureAlgorithm();
		}
	} else if (setting.NameEquals("SearchMachineStore")) {
		if (setting.IsGetRequest()) {
			return "" + searchMachineStore;
		}
		searchMachineStore = setting.ParseBool();
	} else if (ConnectionBase.IsWindowsNT() && setting.NameEquals("PKCS11DllPath")) {
		if (pkcs11 == null) {
			pkcs11 = new Pkcs11Session(null, base.SyncRoot);
		}
		if (setting.IsGetRequest()) {
			return pkcs11.GetDllPath();
		}
		pkcs11.SetDllPath(setting.GetValueText());
	} else if (ConnectionBase.IsWindowsNT() && setting.NameEquals("PKCS11CheckSlotEvent")) {
		if (pkcs11 == null) {
			return "";
		}
		return "" + pkcs11.CheckSlotEvent();
	} else if (ConnectionBase.IsWindowsNT() && setting.NameEquals("PKCS11ListSlots")) {
		if (pkcs11 == null) {
			return "";
		}
		// Slots are refreshed before listing. Each slot yields one CRLF-terminated line of seven
		// semicolon-separated fields, for example "1;desc;maker;label;model;serial;flags".
		pkcs11.RefreshSlots();
		string slots = "";
		System.Collections.Generic.List<Pkcs11SlotInfo> slotList = pkcs11.GetSlots();
		for (int i = 0; i < slotList.Count; i++) {
			Pkcs11SlotInfo slot = slotList[i];
			slots = "" + slots + slot.SlotId + ";" + slot.SlotDescription + ";" + slot.Manufacturer + ";" + slot.TokenLabel + ";" + slot.TokenModel + ";" + slot.TokenSerial + ";" + slot.TokenFlags + "\r\n";
		}
		return slots;
	} else if (ConnectionBase.IsWindowsNT() && setting.NameEquals("PKCS11ParseStore")) {
		// The value must hold at least two semicolon-separated parts: the first is decoded from
		// hex, and the second is passed with it to build a certificate of store type 20. The DLL
		// path and slot id are read back from its properties and returned as "path;slot".
		string storeValue = setting.GetValueText();
		string[] parts = PacketUtil.Split(storeValue, ";");
		Certificate parsed = new Certificate(20, PacketUtil.FromHex(parts[0]), parts[1], "*");
		string dllPath = (string) DictionaryUtil.GetValue(parsed.GetProperties(), "PKCS11_DLL_PATH");
		int slotId = (int) DictionaryUtil.GetValue(parsed.GetProperties(), "PKCS11_SLOT_ID");
		return dllPath + ";" + slotId;
	} else if (setting.NameEquals("HasOCSP") && setting.IsGetRequest()) {
		// Reports true when no certificate is set. Otherwise it is true only if the
		// authority-information-access extension is present and non-empty; HasCRL applies the same
		// rule to the CRL distribution points extension.
		bool hasOcsp = certificate == null;
		if (certificate != null) {
			extensionValue = certificate.GetExtension("1.3.6.1.5.5.7.1.1");
			hasOcsp = extensionValue != null && extensionValue.Length > 0;
		}
		return "" + hasOcsp;
	} else if (setting.NameEquals("HasCRL") && setting.IsGetRequest()) {
		bool hasCrl = certificate == null;
		if (certificate != null) {
			extensionValue = certificate.GetExtension("2.5.29.31");
			hasCrl = extensionValue != null && extensionValue.Length > 0;
		}
		return "" + hasCrl;
	} else if (setting.NameEquals("CheckOCSP")) {
		// Chain entries are collected before the check. Any exception from GetChain is swallowed,
		// so the check runs with however many entries were added, possibly none. The certificate
		// fills both certificate arguments, and CheckCRL below follows the same pattern.
		ObjectList chainList = new ObjectList();
		try {
			Certificate[] chain = certificate.GetChain();
			for (int i = 0; chain != null && i < chain.Length; i++) {
				chainList.Add(chain[i]);
			}
		} catch (System.Exception) {
		}
		CertificateChecker.CheckOcsp(certificate, certificate, chainList, "", true);
	} else if (setting.NameEquals("CheckCRL")) {
		ObjectList chainList = new ObjectList();
		try {
			Certificate[] chain = certificate.GetChain();
			for (int i = 0; chain != null && i < chain.Length; i++) {
				chainList.Add(chain[i]);
			}
		} catch (System.Exception) {
		}
		CertificateChecker.CheckCrl(certificate, 0, certificate, chainList, "", true);
	} else {
		return base.ApplyOption(setting);
	}
	return "";
}
/// <summary>
/// pkcs11 is closed but kept, so a later PKCS11DllPath setting reuses the same object rather than
/// creating a new one.
/// </summary>
private void ResetState(){
	publicExponent = 65537;
	keyType = 1;
	SetCertificate((Certificate) null);
	storeType = 0;
	storeContent = PacketUtil.ToBytes("MY");
	storePassword = "";
	certSubject = "";
	SetKeyContainer("" + System.DateTime.Now.Ticks);
	if (pkcs11 != null) {
		pkcs11.Close();
	}
}
/// <summary>
/// Off Windows NT this throws 702. On the native path, a failed enumeration records the native
/// error and throws 279 with the last error text. Otherwise, store names are read as subkeys under
/// the current-user registry root. The result has one store name per line.
/// </summary>
internal string EnumerateCurrentUserStores(){
	if (!ConnectionBase.IsWindowsNT()) {
		throw new ErrorCodeException(702, "Functionality not available on " + NtlmProviderBase.GetPlatformName() + ".");
	}
	output = new System.IO.StringWriter();
	if (CanUseNativeStore()) {
		// The flag argument selects the store location. The local-machine method differs only in
		// this value and in the registry root it falls back to.
		if (!CryptoApi.EnumSystemStore(65536, System.IntPtr.Zero, System.IntPtr.Zero, storeCallback)) {
			RecordNativeError();
			string message = string.Format("Error enumerating certificate stores: {0}", CryptoApi.GetLastErrorMessage());
			throw new ErrorCodeException(279, message);
		}
	} else {
		EnumerateRegistryStores(Microsoft.Win32.Registry.CurrentUser);
	}
	return output.ToString();
}
internal string EnumerateLocalMachineStores(){
	if (!ConnectionBase.IsWindowsNT()) {
		throw new ErrorCodeException(702, "Functionality not available on " + NtlmProviderBase.GetPlatformName() + ".");
	}
	output = new System.IO.StringWriter();
	if (CanUseNativeStore()) {
		if (!CryptoApi.EnumSystemStore(131072, System.IntPtr.Zero, System.IntPtr.Zero, storeCallback)) {
			RecordNativeError();
			string message = string.Format("Error enumerating certificate stores: {0}", CryptoApi.GetLastErrorMessage());
			throw new ErrorCodeException(279, message);
		}
	} else {
		EnumerateRegistryStores(Microsoft.Win32.Registry.LocalMachine);
	}
	return output.ToString();
}
private void EnumerateRegistryStores(Microsoft.Win32.RegistryKey root){
	// When the subkey is missing, nothing is written and the caller returns an empty string. Each
	// subkey name is unescaped before it is written.
	Microsoft.Win32.RegistryKey key = root.OpenSubKey("Software\\Microsoft\\SystemCertificates");
	if (key != null) {
		string[] names = key.GetSubKeyNames();
		for (int i = 0; i < names.Length; i++) {
			string name = PacketUtil.UnescapeName(names[i]);
			WriteLine(name);
		}
	}
}
internal string ListCertificates(){
	output = new System.IO.StringWriter();
	string result;
	// Store types 20 and 23 bypass OpenStore and use a separate PKCS11 session with its own lock
	// object; the pkcs11 field is not involved. The session is closed in finally even when Open or
	// the listing throws.
	if (storeType == 20 || storeType == 23) {
		if (!ConnectionBase.IsWindowsNT()) {
			throw new ErrorCodeException(702, "PKCS11 is not supported in no-Windows platform.");
		}
		Pkcs11Session session = new Pkcs11Session(null, new object());
		try {
			session.Open(PacketUtil.Utf8String(storeContent), storePassword);
			ObjectList certificates = session.GetCertificates();
			for (int i = 0; i < certificates.GetCount(); i++) {
				Certificate cert = (Certificate) certificates.GetAt(i);
				LogCertificateDetails(cert.GetCertData(), cert.GetSubject(), cert.GetIssuer(), cert.GetSerialNumber(), cert.HasPrivateKey());
			}
		} finally {
			session.Close();
		}
		result = output.ToString();
	} else {
		// Other store types receive this manager through ExportCertificates, and the store is
		// closed in finally whether or not export succeeds.
		IKeyStore store = OpenStore();
		try {
			store.ExportCertificates(this);
		} finally {
			store.Close();
		}
		result = output.ToString();
	}
	return result;
}
private IKeyStore OpenStore(){
	// A non-empty password is logged as asterisks. The store content is logged only at logLevel 3
	// or higher.
	LogInfo("Opening certificate store: \nStore Type: " + CertificateChecker.StoreTypeName(storeType) + "\nPassword: " + (string.IsNullOrEmpty(storePassword) ? "" : "********"));
	LogCertificateFile(storeContent, "Store content");
	IKeyStore store = null;
	// Order matters. Types 11 and 12 always use Pkcs7FileStore, even where native stores are
	// available, and every other type goes to NativeCertStore when CanUseNativeStore holds. In
	// managed mode, type 7 maps to PkcsStoreBase, type 2 to Pkcs12Store, and types 4, 5 or
	// negatives throw 271.
	if (storeType == 11 || storeType == 12) {
		store = new Pkcs7FileStore();
	} else if (CanUseNativeStore()) {
		store = new NativeCertStore();
	} else if (storeType == 0 || storeType == 1) {
		store = new SystemCertStore();
	} else if (storeType >= 6) {
		store = new PkcsStoreBase();
	} else if (storeType == 3 || storeType == 2) {
		store = new Pkcs12Store();
	} else {
		throw new ErrorCodeException(271, "Store type not supported.");
	}
	store.Open(storeType, storeContent, storePassword);
	LogInfo("Successfully opened certificate store.");
	return store;
}
/// <summary>
/// Requires a non-null certificate. A zero handle leaves errorStatus and infoStatus unchanged, so
/// callers keep their initial values. The chain context is freed in finally even if reading the
/// trust status throws.
/// </summary>
internal void GetHandleInfo(ref int errorStatus, ref int infoStatus){
	IntPtr chainContext = System.IntPtr.Zero;
	IntPtr handle = certificate.GetHandle();
	CryptoApi.TrustStatus trust;
	if (handle != System.IntPtr.Zero) {
		try {
			chainContext = CryptoApi.GetCertificateChain(handle);
			trust = CryptoApi.GetTrustStatus(chainContext);
			errorStatus = trust.ErrorStatus;
			infoStatus = trust.InfoStatus;
		} finally {
			if (chainContext != System.IntPtr.Zero) {
				CryptoApi.FreeCertificateChain(chainContext);
			}
		}
	}
}
internal int EvaluateClientTrust(byte[][] chain){
	return nsoftware.Sys.Internal.Public.CFLib.ClientTrustEvaluate(chain);
}
internal bool IsTrustFrameworkAvailable(){
	return nsoftware.Sys.Internal.Public.CFLib.IsCFAvailable();
}
/// <summary>
/// status collects error bits and info collects information bits; both are written in hex beside
/// every chain certificate. On the native path both come from GetHandleInfo. The managed paths
/// start status at 32 and clear that bit, or set status to 0, only when a trust anchor is found.
/// </summary>
internal string CheckCertificateStatus(){
	if (certificate == null) {
		string message = "A certificate must be specified prior to this operation.";
		throw new ErrorCodeException(272, message);
	}
	output = new System.IO.StringWriter();
	int status = 0, info = 0;
	Certificate[] chain = certificate.GetChain();
	if (CanUseNativeStore()) {
		GetHandleInfo(ref status, ref info);
	} else {
		status = 32;
		if (!ConnectionBase.IsWindowsNT()) {
			if (IsTrustFrameworkAvailable()) {
				byte[][] rawChain = new byte[chain.Length][];
				for (int i = 0; i < chain.Length; i++) {
					rawChain[i] = chain[i].GetRawData();
				}
				int result = EvaluateClientTrust(rawChain);
				// Results 1 and 4 both count as success and become 0; any other result is used as
				// the status unchanged.
				status = (result == 1 || result == 4) ? 0 : result;
			} else if (System.Environment.OSVersion.Platform == System.PlatformID.Unix && caFilePaths != null) {
				string[] paths = caFilePaths.Split(new char[]{ ';' });
				for (int pathIndex = 0; pathIndex < paths.Length; pathIndex++) {
					string path = paths[pathIndex];
					FileHandle file = new FileHandle(path);
					if (!file.FileExists()) {
						continue;
					}
					PkcsStoreBase bundle = null;
					// Checking the cache and loading the bundle happen under one lock. This stops
					// concurrent callers from mutating the Hashtable at the same time or loading
					// the same file twice.
					lock (storeCache) {
						if (storeCache.ContainsKey(path)) {
							StoreCacheEntry cached = (StoreCacheEntry) storeCache[path];
							// A changed LastWriteTime means the file was modified, so the cached
							// store is ignored and the bundle is reloaded and re-cached below.
							if (cached.Fingerprint == file.LastWriteTime()) {
								bundle = cached.Store;
							}
						}
						if (bundle == null) {
							bundle = new PkcsStoreBase();
							bundle.Open(6, PacketUtil.ToUtf8Bytes(path), null);
							StoreCacheEntry created = new StoreCacheEntry();
							created.Store = bundle;
							created.Fingerprint = file.LastWriteTime();
							if (storeCache.ContainsKey(path)) {
								storeCache[path] = created;
							} else {
								storeCache.Add(path, created);
							}
						}
					}
					// The chain is walked from its last element back to the first. A certificate
					// is accepted if the bundle holds a byte-identical copy of it, or if the
					// bundle holds its issuer and that issuer's signature verifies. For [leaf,
					// intermediate, root], root is tried first and leaf last. Lookup errors count
					// as no match.
					for (int i = chain.Length - 1; i >= 0; i--) {
						Certificate cert = chain[i];
						CertificateInfo match = null;
						try {
							match = bundle.SelectCertificate(cert.GetSubject(), ConnectionBase.EmptyBytes);
						} catch {
						}
						if (match != null && !string.IsNullOrEmpty(match.GetSubject()) && PacketUtil.BytesEqual(cert.GetRawData(), match.GetRawData())) {
							status = 0;
							break;
						}
						CertificateInfo issuer = null;
						try {
							issuer = bundle.SelectCertificate(cert.GetIssuer(), ConnectionBase.EmptyBytes);
						} catch {
						}
						if (issuer != null && !string.IsNullOrEmpty(issuer.GetSubject()) && CertificateChecker.VerifySignature(cert.GetRawData(), issuer.GetRawData())) {
							status = 0;
							break;
						}
					}
					// The first bundle that establishes trust ends the search. If no listed file
					// exists, status stays at 32.
					if (status == 0) {
						break;
					}
				}
			}
		} else {
			// On Windows without native stores, only the last chain element is looked up in the
			// system stores.
			Certificate root = chain[chain.Length - 1];
			SystemCertStore systemStore = new SystemCertStore();
			string[] storeNames = null;
			if (ConnectionBase.UseRootStoreOnly()) {
				storeNames = new string[] {
					"Root"
				};
			} else {
				storeNames = new string[] {
					"Root",
					"CA"
				};
			}
			// This validity pass sets bit 1 for any certificate with a nonzero validity status. It
			// runs independently of the store lookup, so it survives the later clearing of bit 32.
			for (int i = 0; i < chain.Length; i++) {
				if (chain[i].GetValidityStatus() != 0) {
					status |= 1;
				}
			}
			int[] locations = new int[] {
				0,
				1
			};
			// With searchMachineStore false, only the first location is searched.
			if (!searchMachineStore) {
				locations = new int[] {
					0
				};
			}
			for (int locationIndex = 0; locationIndex < locations.Length; locationIndex++) {
				int location = locations[locationIndex];
				bool found = false;
				for (int i = 0; i < storeNames.Length; i++) {
					// Each store name is opened and closed in turn. Lookup errors are swallowed,
					// and finally still closes the store.
					systemStore.Open(location, PacketUtil.ToUtf8Bytes(storeNames[i]), "");
					try {
						CertificateInfo match = systemStore.SelectCertificate(root.GetSubject(), ConnectionBase.EmptyBytes);
						if (match != null && !string.IsNullOrEmpty(match.GetSubject()) && PacketUtil.BytesEqual(root.GetRawData(), match.GetRawData())) {
							// Only bit 32 is cleared. An expired root found in Root turns 33 into
							// 1, keeping the validity error.
							status &= ~32;
							found = true;
							break;
						}
						CertificateInfo issuer = systemStore.SelectCertificate(root.GetIssuer(), ConnectionBase.EmptyBytes);
						if (issuer != null && !string.IsNullOrEmpty(issuer.GetSubject()) && CertificateChecker.VerifySignature(root.GetRawData(), issuer.GetRawData())) {
							status &= ~32;
							found = true;
							break;
						}
					} catch {
					} finally {
						systemStore.Close();
					}
				}
				if (found) {
					break;
				}
			}
		}
	}
	// Every chain certificate is logged with the same status and info values, one tab-separated
	// line each.
	foreach (Certificate cert in chain) {
		LogCertificate(cert.GetEncoded(), cert.GetSubject(), cert.GetIssuer(), cert.GetSerialNumber(), status, info);
	}
	return output.ToString();
}
/// <summary>
/// The store name arrives as a UTF-16 pointer. Returning false once base.LastError is set asks the
/// native enumeration to stop.
/// </summary>
private bool OnStoreEnumerated(IntPtr storeName, uint flags, IntPtr storeInfo, IntPtr reserved, IntPtr argument){
	WriteLine(Marshal.PtrToStringUni(storeName));
	return base.LastError == null;
}
internal void LogCertificate(byte[] encoded, string subject, string issuer, string serialNumber, int errorStatus, int infoStatus){
	if (listener != null) {
		listener.OnChainCertificate(encoded, subject, issuer, serialNumber, errorStatus, infoStatus);
	}
	// The status values are written in hex, so an errorStatus of 33 appears as "21".
	output.WriteLine("" + subject + "\t" + issuer + "\t" + serialNumber + "\t" + Convert.ToString(errorStatus, 16) + "\t" + Convert.ToString(infoStatus, 16));
}
internal void LogCertificateDetails(byte[] encoded, string subject, string issuer, string serialNumber, bool hasPrivateKey){
	if (listener != null) {
		listener.OnCertificate(encoded, subject, issuer, serialNumber, hasPrivateKey);
	}
	output.WriteLine("" + subject + "\t" + issuer + "\t" + serialNumber + "\t" + Convert.ToString(hasPrivateKey));
}
internal void LogEvent(string name, int size, string algorithm, int flags){
	if (listener != null) {
		listener.OnKeyInfo(name, size, algorithm, flags);
	}
	output.WriteLine("" + name + "\t" + Convert.ToString(size) + "\t" + algorithm + "\t" + Convert.ToString(flags));
}
/// <summary>
/// Errors go only to the listener; nothing is written to output.
/// </summary>
public override void OnError(int code, string message){
	if (listener != null) {
		listener.OnError(code, message);
	}
}
internal void WriteLine(string line){
	if (listener != null) {
		listener.OnStoreName(line);
	}
	output.WriteLine(line);
}
/// <summary>
/// No level filtering happens here; LogWithLevel applies the logLevel check before calling this.
/// </summary>
internal void LogEntry(int level, string message, string category){
	if (listener != null) {
		listener.OnLog(level, message, category);
	}
}
public void LogCertificateFile(byte[] content, string label){
	if (logLevel >= 3) {
		// If the content, read as UTF-8, names an existing file, that file's bytes are logged in
		// its place. Binary bytes are encoded before being turned into text.
		if (System.IO.File.Exists(PacketUtil.Utf8String(content))) {
			content = CertificateChecker.ReadFileBytes(PacketUtil.Utf8String(content));
		}
		if (PacketUtil.IsBinary(content)) {
			content = PacketUtil.EncodeBytes(1, content);
		}
		LogWithLevel(3, "" + label + ": \n" + PacketUtil.BytesToString(content), "Certificate Store");
	}
}
public void LogInfo(string message){
	LogWithLevel(1, message, "Info");
}
public void LogWithLevel(int level, string message, string category){
	if (level <= logLevel) {
		// Only one trailing CRLF is removed, so "opened\r\n" is logged as "opened".
		if (message.EndsWith("\r\n", System.StringComparison.Ordinal)) {
			message = message.Substring(0, message.Length - 2);
		}
		LogEntry(level, message, category);
	}
}
/// <summary>
/// Only the first entry with a matching OID is touched: it is updated for a non-empty value and
/// removed for a null or empty one. With no match, a non-critical entry is appended, so setting key
/// usage twice updates a single entry.
/// </summary>
private void SetExtension(string oid, byte[] value){
	for (int i = 0; i < customExtensions.GetCount(); i++) {
		CertExtension extension = (CertExtension) customExtensions.GetAt(i);
		if (oid.Equals(extension.GetOid())) {
			if (value != null && value.Length != 0) {
				((CertExtension) customExtensions.GetAt(i)).SetValue(value);
			} else {
				customExtensions.RemoveAtIndex(i);
			}
			return;
		}
	}
	customExtensions.Add(new CertExtension(oid, value, false));
}
/// <summary>
/// Returns the value of the first entry whose OID matches, or null when none does; ApplyOption's
/// get branches depend on that null.
/// </summary>
private byte[] GetExtension(string oid){
	for (int i = 0; i < customExtensions.GetCount(); i++) {
		CertExtension extension = (CertExtension) customExtensions.GetAt(i);
		if (oid.Equals(extension.GetOid())) {
			return extension.GetValue();
		}
	}
	return null;
}

}

}
