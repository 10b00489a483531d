/*
 * Holds one PKCS#12 key bag, encrypted or plain, with its bag attributes.
 */
namespace App.Cryptography
{
	internal sealed class SafeBagEntry
	{
		internal string LocalKeyId = "";

		internal string FriendlyName = "";

		internal EncryptedKeyBag EncryptedKeyBag = null;

		internal PlainKeyBag PlainKeyBag = null;

		public SafeBagEntry()
		{
		}
	}
}
