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
        /// <exception cref="QuicException">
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
                path = PacketUtil.uY(data);
                FileHandle file = new FileHandle(path);
                if (!file.t())
                {
                    throw new QuicException(303, "Could not open file (" + file.h() + ").");
                }
                try
                {
                    // Any read failure is reported as error 305 so callers see one error for an
                    // unreadable file.
                    data = CertificateChecker.DL(path);
                }
                catch (Exception)
                {
                    throw new QuicException(305, "Could not read file (" + file.h() + ").");
                }
            }

            byte[] beginMarker;
            byte[] endMarker;
            beginMarker = PacketUtil.uD("-----BEGIN PKCS7-----");
            endMarker = PacketUtil.uD("-----END PKCS7-----");
			// PEM form: the base64 body lies between the markers with leading and trailing CR/LF
			// removed.
			if (IntegrityVerifier.w(beginMarker, 0, data, 0, beginMarker.Length))
			{
				int start = beginMarker.Length;
				while (start < data.Length && (data[start] == 13 || data[start] == 10))
				{
					start++;
				}
                int stop = IntegrityVerifier.i(data, endMarker);
				if (stop < 0)
				{
					throw new QuicException(0, "Cannot find '-----END PKCS7-----' in the P7B file.");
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
				data = PacketUtil.i(PacketUtil.J(data, start, stop - start + 1));
			}
            else
            {
                // Second PEM spelling; if its base64 fails to decode, data stays as it was and is
                // parsed as DER.
                if (PacketUtil.jM(data))
                {
                    string szB64 = PacketUtil.uY(data);
                    int pos = szB64.IndexOf("-----BEGIN PKCS #7 SIGNED DATA-----", StringComparison.Ordinal);
                    if (pos >= 0)
                    {
                        int pos1 = szB64.IndexOf("-----END PKCS #7 SIGNED DATA-----", pos, StringComparison.Ordinal);
                        if (pos1 > pos)
                        {
                            pos += "-----BEGIN PKCS #7 SIGNED DATA-----".Length;
                            szB64 = PacketUtil.CJ(szB64, pos, pos1);
                            // Whitespace inside the block is removed so the base64 decoder sees
                            // one continuous string.
                            szB64 = szB64.Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
                            try
                            {
                                byte[] data1 = PacketUtil.a(szB64);
                                data = data1;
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
	    /// <exception cref="QuicException">if the buffer is not a PKCS#7 signed data structure</exception>
	    private void ParseCertificates(byte[] buffer)
	    {
	        ContentInfoReader reader = new ContentInfoReader();
	        reader.L(buffer);
	        // Only a signed-data content carries the certificate set; any other content type is
	        // rejected with error 271.
	        if (!(reader.g.x is SignedDataContent))
	        {
	            throw new QuicException(271, "Blob is not a correct PKCS7 structure.");
	        }
	        SignedDataContent signedData = (SignedDataContent) reader.g.x;
	        for (int i = 0; i < signedData.o.w(); i++)
	        {
	            CertificateEntry entry = new CertificateEntry();
	            entry.Certificate = (X509Cert) signedData.o.L(i);
	            // For PKCS#7 entries the local key id is set to the same value used as the
	            // certificate's subject string.
	            entry.LocalKeyId = PkcsStoreBase.N(entry.Certificate);
	            bdl.Add(entry);
	        }
	        this.SortChain(bdl);
	    }

		/// <summary>
		/// Reorders the list in place into a chain: the issuers found are put before the first
		/// entry, and then the certificates it issued are put after it. Entries that link to
		/// neither end follow the chain in their order.
		/// </summary>
		private void SortChain(ObjectList before)
		{
			if (before.Count <= 1)
			{
			 return;
			}
			ObjectList list = new ObjectList();
			CertificateEntry result = (CertificateEntry)before[0];
			before.RemoveAt(0);
			list.Add(result);
			// Walks up the chain: each issuer found is put at the front, so the list ends up
			// ordered root first.
			while (true)
			{
				CertificateEntry result2 = this.TakeLinkedCertificate(result, before, true);
				if (result2 != null)
				{
					result = result2;
					list.InsertAt(result, 0);
					continue;
				}
				break;
			}
			// Restarts at the first entry, now the tail, and walks down, appending each
			// certificate whose issuer matches the tail.
			result = (CertificateEntry)list[list.Count - 1];
			while (true)
			{
			 CertificateEntry result2 = TakeLinkedCertificate(result, before, false);
			 if (result2 != null)
			 {
			  result = result2;
			  list.Add(result);
			  continue;
			 }
			 break;
			}
			for (int i = 0; i < before.Count; i++)
			{
			 list.Add(before[i]);
			}
			before.Clear();
			for (int i = 0; i < list.Count; i++)
			{
			 before.Add(list[i]);
			}
		}

		/// <summary>
		/// Removes and returns the first entry in list that links to x. When subjectCert is true it
		/// looks for x's issuer, otherwise for a certificate x issued. Returns null when nothing
		/// matches.
		/// </summary>
		private CertificateEntry TakeLinkedCertificate(CertificateEntry x, ObjectList list, bool subjectCert)
		{
			string subject = PkcsStoreBase.N(x.Certificate);
			string issuer = U(x.Certificate);
			if (subjectCert)
			{
				for (int i = 0; i < list.Count; i++)
				{
					CertificateEntry candidate = (CertificateEntry)list[i];
					string candidateSubject = PkcsStoreBase.N(candidate.Certificate);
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
					string candidateIssuer = U(candidate2.Certificate);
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
		/// <exception cref="QuicException">
		/// Cannot find specified certificate.
		/// </exception>
		public override CertificateInfo SelectCertificate(string certId, byte[] certData)
		{
			// The last matching entry wins. "*" selects the final certificate, and a byte-for-byte
			// match on the encoding overrides a name match.
			CertificateEntry found = null;
			for (int i = 0; i < bdl.Count; i++)
			{
				CertificateEntry entry = (CertificateEntry)bdl[i];
				string text = PkcsStoreBase.N(entry.Certificate);
				if (certId.Equals("*"))
				{
					found = entry;
				}
				else
				{
					if (PacketUtil.iy(text, certId) || PacketUtil.iy(CertificateChecker.HX(text), CertificateChecker.HX(certId)))
					{
						found = entry;
					}
					else
					{
						// A partial, case-insensitive name match is used only when no earlier
						// entry has matched.
						if (found == null)
						{
							if (text.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(certId.ToLower(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal) > -1 || CertificateChecker.HX(text).ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf(CertificateChecker.HX(certId.ToLower(System.Globalization.CultureInfo.InvariantCulture)), StringComparison.Ordinal) > -1)
							{
								found = entry;
							}
						}
					}
				}
				if (PacketUtil.R(CertificateChecker.K(certData), this.D(entry.Certificate)))
				{
					found = entry;
				}
			}
			CertificateInfo result = new CertificateInfo();
			if (found != null)
			{
				bdm = PkcsStoreBase.N(found.Certificate);
				byte[] encoded = this.D(found.Certificate);
				result.S(encoded);
				result.E(c(found.Certificate));
				result.V(this.P(found.Certificate));
				result.y(g(found.Certificate));
				result.U(U(found.Certificate));
				result.D(this.V(found.Certificate));
				result.K(found.LocalKeyId);
				result.b(R(found.Certificate));
				result.P(this.q(found.Certificate));
				result.M(O(found.Certificate));
				result.t(this.M(found.Certificate));
				result.a(bdm);
				result.c(PkcsStoreBase.ws(found.Certificate));
				result.w(CertificateChecker.M("MD5", encoded));
				result.R(CertificateChecker.M("SHA1", encoded));
				result.N(CertificateChecker.M("SHA256", encoded));
				result.Z(ww(found.Certificate));
				result.f(found.FriendlyName);
			}
			else
			{
				throw new QuicException(272, "Cannot find specified certificate.");
			}
			// The chosen certificate's subject and a property of the result are kept in the
			// store's state for later calls.
			bdo = result.R();
			return result;
		}
    }
}
