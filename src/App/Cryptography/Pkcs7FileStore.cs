using System;

namespace App.Cryptography
{
	/// <summary>
	/// Loads PKCS#7 certificate bundles from raw bytes, a file, or PEM text and keeps the
	/// certificates ordered as a chain.
	/// </summary>
	internal sealed class Pkcs7FileStore : PkcsStoreBase, IKeyStore, IDisposable
	{
        protected internal Pkcs7FileStore()
        {
        }

        /// <param name="storeType">Type of the store; 11 means that the data holds a file name.</param>
        /// <param name="data">The store data or the file name.</param>
        /// <param name="password">The password.</param>
        /// <exception cref="ErrorCodeException">
        /// file not found
        /// or
        /// Not PKCS7
        /// </exception>
        public override void LoadPkcs7(int storeType, byte[] data, string password)
		{
			string path;
            // Store type 11 means data holds a file name; the bytes are swapped for the file
            // contents before any PEM check.
            if (storeType == 11)
            {
                path = PacketUtil.Utf8String(data);
                FileHandle file = new FileHandle(path);
                if (!file.FileExists())
                {
                    throw new ErrorCodeException(303, "Could not open file (" + file.GetPath() + ").");
                }
                try
                {
                    // Any read failure is reported as error 305 so callers see one error for an
                    // unreadable file.
                    data = CertificateChecker.ReadFileIfExists(path);
                }
                catch (Exception)
                {
                    throw new ErrorCodeException(305, "Could not read file (" + file.GetPath() + ").");
                }
            }

            byte[] beginMarker;
            byte[] endMarker;
            beginMarker = PacketUtil.ToBytes("-----BEGIN PKCS7-----");
            endMarker = PacketUtil.ToBytes("-----END PKCS7-----");
			// PEM form: the base64 body lies between the markers with leading and trailing CR/LF
			// removed.
			if (GrowableByteBuffer.RangeEquals(beginMarker, 0, data, 0, beginMarker.Length))
			{
				int start = beginMarker.Length;
				while (start < data.Length && (data[start] == 13 || data[start] == 10))
				{
					start++;
				}
                int stop = ByteBuffer.IndexOf(data, endMarker);
				if (stop < 0)
				{
					throw new ErrorCodeException(0, "Cannot find '-----END PKCS7-----' in the P7B file.");
				}
				// stop is the index of the end marker, so step back one to reach the last body
				// byte before trimming line breaks.
				stop--;
				while (stop >= 0 && (data[stop] == 13 || data[stop] == 10))
				{
					stop--;
				}
				// stop - start + 1 is the body length; for example, start 23 and stop 122 give 100
				// bytes.
				data = PacketUtil.FromBase64(PacketUtil.SubArray(data, start, stop - start + 1));
			}
            else
            {
                // Second PEM spelling; if its base64 fails to decode, data stays as it was and is
                // parsed as DER.
                if (PacketUtil.IsText(data))
                {
                    string text = PacketUtil.Utf8String(data);
                    int begin = text.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----", StringComparison.Ordinal);
                    if (begin >= 0)
                    {
                        int end = text.IndexOf("-----END PKCS #7 SIGNED DATA-----", begin, StringComparison.Ordinal);
                        if (end > begin)
                        {
                            begin += "-----BEGIN PKCS #7 SIGNED DATA-----".Length;
                            text = PacketUtil.SubstringRange(text, begin, end);
                            // Whitespace inside the block is removed so the base64 decoder sees
                            // one continuous string.
                            text = text.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
                            try
                            {
                                data = PacketUtil.DecodeBase64(text);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            ParseCertificates(data);
		}

	    /// <summary>
	    ///     Reads the certificates of a PKCS#7 signed data structure into the store and orders them as a chain.
	    /// </summary>
	    /// <param name="buffer">The byte array that contains the PKCS#7 structure.</param>
	    /// <exception cref="ErrorCodeException">if the buffer is not a PKCS#7 signed data structure</exception>
	    private void ParseCertificates(byte[] buffer)
	    {
	        ContentInfoReader reader = new ContentInfoReader();
	        reader.Decode(buffer);
	        // Only a signed-data content carries the certificate set; any other content type is
	        // rejected with error 271.
	        if (!(reader.Content.Value is SignedDataContent))
	        {
	            throw new ErrorCodeException(271, "Blob is not a correct PKCS7 structure.");
	        }
	        SignedDataContent signedData = (SignedDataContent) reader.Content.Value;
	        for (int i = 0; i < signedData.Certificates.GetCount(); i++)
	        {
	            CertificateEntry entry = new CertificateEntry();
	            entry.Certificate = (X509Cert) signedData.Certificates.ItemAt(i);
	            // For PKCS#7 entries the local key id is set to the same value used as the
	            // certificate's subject string.
	            entry.LocalKeyId = PkcsStoreBase.GetSubject(entry.Certificate);
	            Entries.Add(entry);
	        }
	        this.SortChain(Entries);
	    }

		/// <summary>
		/// Reorders the list in place into a chain: the issuers found are put before the first
		/// entry, and then the certificates it issued are put after it. Entries that link to
		/// neither end follow the chain in their order.
		/// </summary>
		private void SortChain(ObjectList entries)
		{
			if (entries.Count <= 1)
			{
			 return;
			}
			ObjectList chain = new ObjectList();
			CertificateEntry current = (CertificateEntry)entries[0];
			entries.RemoveAt(0);
			chain.Add(current);
			// Walks up the chain: each issuer found is put at the front, so the chain ends up
			// ordered root first.
			while (true)
			{
				CertificateEntry linked = this.TakeLinkedCertificate(current, entries, true);
				if (linked != null)
				{
					current = linked;
					chain.InsertAt(current, 0);
					continue;
				}
				break;
			}
			// Restarts at the first entry, now the tail, and walks down, appending each
			// certificate whose issuer matches the tail.
			current = (CertificateEntry)chain[chain.Count - 1];
			while (true)
			{
			 CertificateEntry linked = TakeLinkedCertificate(current, entries, false);
			 if (linked != null)
			 {
			  current = linked;
			  chain.Add(current);
			  continue;
			 }
			 break;
			}
			for (int i = 0; i < entries.Count; i++)
			{
			 chain.Add(entries[i]);
			}
			entries.Clear();
			for (int i = 0; i < chain.Count; i++)
			{
			 entries.Add(chain[i]);
			}
		}

		/// <summary>
		/// Removes and returns the first entry in list that links to entry. When findIssuer is true it
		/// looks for entry's issuer, otherwise for a certificate entry issued. Returns null when nothing
		/// matches.
		/// </summary>
		private CertificateEntry TakeLinkedCertificate(CertificateEntry entry, ObjectList list, bool findIssuer)
		{
			string subject = PkcsStoreBase.GetSubject(entry.Certificate);
			string issuer = GetIssuer(entry.Certificate);
			if (findIssuer)
			{
				for (int i = 0; i < list.Count; i++)
				{
					CertificateEntry candidate = (CertificateEntry)list[i];
					string candidateSubject = PkcsStoreBase.GetSubject(candidate.Certificate);
					// Issuer and subject strings are compared exactly, so the same name encoded
					// differently will not link.
					if (issuer.Equals(candidateSubject))
					{
						list.RemoveAt(i);
						return candidate;
					}
				}
			}
			else
			{
				for (int j = 0; j < list.Count; j++)
				{
					CertificateEntry candidate2 = (CertificateEntry)list[j];
					string candidateIssuer = GetIssuer(candidate2.Certificate);
					if (subject.Equals(candidateIssuer))
					{
						list.RemoveAt(j);
						return candidate2;
					}
				}
			}
			return null;
		}

		/// <param name="certId">The cert id.</param>
		/// <param name="certData">The encoded certificate to match.</param>
		/// <returns>
		/// The information of the selected certificate.
		/// </returns>
		/// <exception cref="ErrorCodeException">
		/// Cannot find specified certificate.
		/// </exception>
		public override CertificateInfo SelectCertificate(string certId, byte[] certData)
		{
			// The last matching entry wins. "*" selects the final certificate, and a byte-for-byte
			// match on the encoding overrides a name match.
			CertificateEntry found = null;
			for (int i = 0; i < Entries.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)Entries[i];
				string text = PkcsStoreBase.GetSubject(entry.Certificate);
				if (certId.Equals("*"))
				{
					found = entry;
				}
				else
				{
					if (PacketUtil.SameIgnoreCase(text, certId) || PacketUtil.SameIgnoreCase(CertificateChecker.NormalizeName(text), CertificateChecker.NormalizeName(certId)))
					{
						found = entry;
					}
					else
					{
						// A partial, case-insensitive name match is used only when no earlier
						// entry has matched.
						if (found == null)
						{
							if (text.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(certId.ToLower(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal) > -1 || CertificateChecker.NormalizeName(text).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(CertificateChecker.NormalizeName(certId.ToLower(System.Globalization.CultureInfo.InvariantCulture)), StringComparison.Ordinal) > -1)
							{
								found = entry;
							}
						}
					}
				}
				if (PacketUtil.BytesEqual(CertificateChecker.ToDer(certData), this.GetEncoded(entry.Certificate)))
				{
					found = entry;
				}
			}
			CertificateInfo result = new CertificateInfo();
			if (found != null)
			{
				SelectedSubject = PkcsStoreBase.GetSubject(found.Certificate);
				byte[] encoded = this.GetEncoded(found.Certificate);
				result.SetRawData(encoded);
				result.SetEffectiveDate(GetEffectiveDate(found.Certificate));
				result.SetExpirationDate(this.GetExpirationDate(found.Certificate));
				result.SetPublicKey(GetPublicKey(found.Certificate));
				result.SetIssuer(GetIssuer(found.Certificate));
				result.SetPublicKeyAlgorithm(this.GetPublicKeyAlgorithm(found.Certificate));
				result.SetLocalKeyId(found.LocalKeyId);
				result.SetSignatureAlgorithm(GetSignatureAlgorithm(found.Certificate));
				result.SetKeyLength(this.GetKeyLength(found.Certificate));
				result.SetSerialNumber(GetSerialNumber(found.Certificate));
				result.SetVersion(this.GetVersion(found.Certificate));
				result.SetSubject(SelectedSubject);
				result.SetSubjectAltNames(PkcsStoreBase.GetSubjectAltNames(found.Certificate));
				result.SetMd5(CertificateChecker.Thumbprint("MD5", encoded));
				result.SetSha1(CertificateChecker.Thumbprint("SHA1", encoded));
				result.SetSha256(CertificateChecker.Thumbprint("SHA256", encoded));
				result.SetUsageFlags(GetUsageFlags(found.Certificate));
				result.SetFriendlyName(found.FriendlyName);
			}
			else
			{
				throw new ErrorCodeException(272, "Cannot find specified certificate.");
			}
			// The chosen certificate's subject and a property of the result are kept in the
			// store's state for later calls.
			SelectedThumbprint = result.GetSha1();
			return result;
		}
    }
}
