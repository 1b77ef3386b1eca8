/*
 * Holds the certificate used for XML signing, taken either from a CryptoAPI context handed to
 * SetCertificateContext or from the user's pick in the current user's MY store through
 * ChooseCertificate. Either path sets the certificate, the raw context pointer and the loaded flag
 * that callers check before signing. RSACryptoServiceProviderFromCertContext then reads the
 * context's key provider property to open the private key in its CSP container.
 * GetPublicKeyFromX509Certificate rebuilds a public-only RSA key from the certificate bytes.
 * Failures are mostly reported through LastErrorMessage and a false or null return.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Security;

using com.DraneBex.Security.CryptoAPI;
using System.Security.Permissions;
using System.Windows.Forms;

namespace com.DraneBex.XML.DSig
{
	class SignerCertificate
	{
		/// <summary>
		/// Null until SetCertificateContext or a successful ChooseCertificate sets it together with
		/// pCertContext and certificateLoaded.
		/// </summary>
		public X509Certificate certificate;
        /// <summary>
        /// Raw CERT_CONTEXT pointer that RSACryptoServiceProviderFromCertContext reads the key
        /// provider property from, so it must be set before signing.
        /// </summary>
        IntPtr pCertContext = IntPtr.Zero;
        /// <summary>
        /// Nonzero only while ChooseCertificate has the store open, or after a failed selection, in
        /// which case the finalizer closes it.
        /// </summary>
        IntPtr hCertStore = IntPtr.Zero;
        bool certificateLoaded = false;
        /// <summary>
        /// When non-null, copied into a SecureString and handed to the CSP as the key password when
        /// the private key is opened.
        /// </summary>
        private string pasword;
        private string LastErrorMessage;

        public SignerCertificate()
        {
        }

        public SignerCertificate(string pasword)
        {
            this.pasword = pasword;
        }

        public void SetPin(string pasword)
        {
            this.pasword = pasword;
        }

		/// <summary>
		/// Calls CertCloseStore on whatever hCertStore holds when the object is collected.
		/// </summary>
		~SignerCertificate()
		{
            CAPIFunctions.CertCloseStore(hCertStore, 0);
		}

        public string GetLastErrorMessage()
        {
            return LastErrorMessage;
        }

        public bool IsCertificateLoaded()
        {
            return certificateLoaded;
        }

        /// <summary>
        /// The pointer is kept as given and only the certificate bytes are copied out now, so the
        /// context must stay valid for the later private key lookup.
        /// </summary>
        public void SetCertificateContext(IntPtr pCertContextToLoad)
        {
            pCertContext = pCertContextToLoad;
            certificate = CertificateFromContext(pCertContext);
            certificateLoaded = true;
        }

        /// <summary>
        /// Builds the certificate from the context's encoded bytes.
        /// </summary>
        public static X509Certificate CertificateFromContext(IntPtr pCertContext)
        {
            // Reads the CERT_CONTEXT header and copies cbCertEncoded bytes from pbCertEncoded, so
            // a 1200-byte encoded certificate becomes a 1200-byte array.
            CertificateContext context = (CertificateContext)Marshal.PtrToStructure(pCertContext, typeof(CertificateContext));
            byte[] encoded = new byte[context.cbCertEncoded];
            Marshal.Copy(context.pbCertEncoded, encoded, 0, encoded.Length);
            return new X509Certificate(encoded);
        }

        /// <summary>
        /// When no certificate is chosen the store handle stays in hCertStore so the finalizer can
        /// close it; otherwise it is closed here. The selected context in pCertContext outlives the store.
        /// </summary>
        public bool ChooseCertificate(int hwnd, string title, string msg)
        {
            // Reset first so that a failed selection reports the object as not loaded, even when a
            // certificate was loaded before.
            certificateLoaded = false;
            hCertStore = CAPIFunctions.CertOpenSystemStore(IntPtr.Zero, "MY");
            if (hCertStore == IntPtr.Zero)
            {
                LastErrorMessage = "CertOpenSystemStore - " + Marshal.GetLastWin32Error();
                return false;
            }
            // Returns zero when the user cancels the dialog as well as on error, and both cases
            // end here with the Win32 error code in the message.
            pCertContext = CAPIFunctions.CryptUIDlgSelectCertificateFromStore(hCertStore, (IntPtr)hwnd, title, msg, 16u, 0, IntPtr.Zero);
            if (pCertContext == IntPtr.Zero)
            {
                LastErrorMessage = "CryptUIDlgSelectCertificateFromStore - " + Marshal.GetLastWin32Error();
                return false;
            }
            certificate = CertificateFromContext(pCertContext);
            CAPIFunctions.CertCloseStore(hCertStore, 0);      
            // Zeroing the handle stops the finalizer from closing this store again.
            hCertStore = IntPtr.Zero;
            certificateLoaded = true;
            return true;
        }

        [System.Security.SuppressUnmanagedCodeSecurity]
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Assert, Flags = SecurityPermissionFlag.SkipVerification)]    
        	
        public RSACryptoServiceProvider RSACryptoServiceProviderFromCertContext()
		{
            // The first call passes a null buffer so that only the required size of the
            // CRYPT_KEY_PROV_INFO data is written to certContextPropertySize.
            int certContextPropertySize = 0;
            int getProperty = CAPIFunctions.CertGetCertificateContextProperty(pCertContext, CAPIFunctions.CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref certContextPropertySize);
            // Zero means the property is absent or the query failed. The second call with a 4-byte
            // buffer only refreshes the error text, and null is returned either way.
            if (getProperty==0)
			{
                LastErrorMessage = "CertGetCertificateContextProperty failed - " + Marshal.GetLastWin32Error();
                certContextPropertySize = 4;
                IntPtr pEmpty = Marshal.AllocHGlobal(new IntPtr(certContextPropertySize));
                getProperty = CAPIFunctions.CertGetCertificateContextProperty(pCertContext, CAPIFunctions.CERT_KEY_PROV_INFO_PROP_ID, pEmpty, ref certContextPropertySize);
                if (getProperty == 0)
                    LastErrorMessage = "CertGetCertificateContextProperty - " + Marshal.GetLastWin32Error();
                Marshal.FreeHGlobal(pEmpty);
				return null;
			}

            // A successful query that reports size zero skips straight to the final null return.
            if (certContextPropertySize != 0)
			{
			    IntPtr pInfoMem = Marshal.AllocHGlobal(certContextPropertySize);
                getProperty = CAPIFunctions.CertGetCertificateContextProperty(pCertContext, CAPIFunctions.CERT_KEY_PROV_INFO_PROP_ID, pInfoMem, ref certContextPropertySize);
                if (getProperty==0)
				{
                    LastErrorMessage = "CertGetCertificateContextProperty - " + Marshal.GetLastWin32Error();
                    Marshal.FreeHGlobal(pInfoMem);
					return null;
				}
				else
				{
                    // PtrToStructure copies the provider and container names into managed strings
                    // here, so freeing pInfoMem below does not affect them.
                    CRYPT_KEY_PROV_INFO provInfo = (CRYPT_KEY_PROV_INFO)Marshal.PtrToStructure(pInfoMem, typeof(CRYPT_KEY_PROV_INFO));
                    int provType = provInfo.dwProvType;
                    String providerName = provInfo.pwszProvName;
                    String containerName = provInfo.pwszContainerName;

                    CspParameters cspInfo = new CspParameters(provType, providerName, containerName);
                    Marshal.FreeHGlobal(pInfoMem);
                    cspInfo.Flags = CspProviderFlags.UseNonExportableKey;
					// The password characters are appended one at a time to a SecureString that
					// the provider receives as the key password.
					if(pasword !=null)
					{
                        cspInfo.KeyPassword = new System.Security.SecureString();
                        Array.ForEach(pasword.ToCharArray(), cspInfo.KeyPassword.AppendChar);
					}
                    // On failure the error is stored and shown in a MessageBox, and execution
                    // falls through to the final null return. The finally block disposes the
                    // SecureString on the success path as well.
                    try
                    {
                        return new RSACryptoServiceProvider(cspInfo);
                    }
                    catch (Exception ex)
                    {
                        if (cspInfo.KeyPassword!=null)
                        {
                          cspInfo.KeyPassword.Dispose();
                        }
                        LastErrorMessage = ex.Message + "\r\n" + ex.StackTrace;
                        MessageBox.Show(LastErrorMessage, "RSACryptoServiceProvider");
                    }
                    finally
                    { 
                        if (cspInfo.KeyPassword != null)
                        {
                            cspInfo.KeyPassword.Dispose();
                        }
                    }

				}

			}
			return null;
		}



        /// <summary>
        /// Builds a public-only RSA key by importing the certificate's SubjectPublicKeyInfo into a
        /// CryptoAPI provider and exporting it as a PUBLICKEYBLOB. A failed step stores its error
        /// and leaves key null, and the context, provider and blob buffer are released at the end.
        /// </summary>
        public RSACryptoServiceProvider GetPublicKeyFromX509Certificate(X509Certificate x509)
        {
            RSACryptoServiceProvider key = null;
            IntPtr hProv = IntPtr.Zero;
            IntPtr pContext = IntPtr.Zero;
            IntPtr pKeyBlob = IntPtr.Zero;
            // Creates a fresh context from the raw certificate bytes, independent of pCertContext.
            pContext = Crypt32.CertCreateCertificateContext(Crypt32.X509_ASN_ENCODING | Crypt32.PKCS_7_ASN_ENCODING, x509.GetRawCertData(), x509.GetRawCertData().Length);
            if (pContext == IntPtr.Zero)
            {
                LastErrorMessage = "CertCreateCertificateContext failed: " + Marshal.GetLastWin32Error();
            }
            else if (!Crypt32.CryptAcquireContext(ref hProv, null, null, Crypt32.PROV_RSA_FULL, 0) && !Crypt32.CryptAcquireContext(ref hProv, null, null, Crypt32.PROV_RSA_FULL, Crypt32.CRYPT_NEWKEYSET))
            {
                LastErrorMessage = "CryptAcquireContext failed: " + Marshal.GetLastWin32Error();
            }
            else
            {
                IntPtr pCertInfo = ((CertificateContext)Marshal.PtrToStructure(pContext, typeof(CertificateContext))).pCertInfo;
                // offsetof(CERT_INFO, SubjectPublicKeyInfo): 56 with 4-byte pointers, 96 with 8-byte ones.
                IntPtr pSubjectPublicKeyInfo = pCertInfo + (IntPtr.Size == 8 ? 96 : 56);
                IntPtr hKey = IntPtr.Zero;
                if (!Crypt32.CryptImportPublicKeyInfo(hProv, Crypt32.X509_ASN_ENCODING, pSubjectPublicKeyInfo, ref hKey))
                {
                    LastErrorMessage = "CryptImportPublicKeyInfoEx failed: " + Marshal.GetLastWin32Error();
                }
                else
                {
                    uint blobsize = 0;
                    // Called first with a null buffer to learn blobsize, then again below to fill
                    // the allocated blob.
                    if (!Crypt32.CryptExportKey(hKey, IntPtr.Zero, Crypt32.PUBLICKEYBLOB, 0, IntPtr.Zero, ref blobsize))
                    {
                        LastErrorMessage = "CryptExportKey failed: " + Marshal.GetLastWin32Error();
                    }
                    else
                    {
                        pKeyBlob = Marshal.AllocHGlobal((int)blobsize);
                        if (!Crypt32.CryptExportKey(hKey, IntPtr.Zero, Crypt32.PUBLICKEYBLOB, 0, pKeyBlob, ref blobsize))
                        {
                            LastErrorMessage = "CryptExportKey failed: " + Marshal.GetLastWin32Error();
                        }
                        else
                        {
                            // PUBLICKEYBLOB layout is an 8-byte BLOBHEADER, then the RSAPUBKEY
                            // magic at 8, bitlen at 12 and the public exponent at 16, followed by
                            // the modulus from 20, all little-endian. Reversing gives the
                            // big-endian order RSAParameters uses, so exponent 65537, stored as 01
                            // 00 01 00, becomes 00 01 00 01.
                            byte[] exp = new byte[4];
                            Marshal.Copy(pKeyBlob + 16, exp, 0, 4);
                            Array.Reverse(exp);
                            int bitlen = Marshal.ReadInt32(pKeyBlob, 12);
                            // The modulus length comes from bitlen, so a 2048-bit key gives 256
                            // bytes read from offset 20.
                            byte[] mod = new byte[bitlen / 8];
                            Marshal.Copy(pKeyBlob + 20, mod, 0, bitlen / 8);
                            Array.Reverse(mod);
                            RSAParameters rsaparam; 
                            rsaparam = new RSAParameters();
                            rsaparam.Exponent = exp;
                            rsaparam.Modulus = mod;
                            // This provider holds only the imported public parameters, which
                            // DSigHandler places in the RSAKeyValue clause.
                            key = new RSACryptoServiceProvider();
                            key.ImportParameters(rsaparam);
				}
			}
		}
		}
            // Runs on every path, and each resource is freed only if the step that acquired it
            // succeeded.
            if (pContext != IntPtr.Zero)
                Crypt32.CertFreeCertificateContext(pContext);
            if (hProv != IntPtr.Zero)
                Crypt32.CryptReleaseContext(hProv, 0);
            if (pKeyBlob != IntPtr.Zero)
                Marshal.FreeHGlobal(pKeyBlob);
            return key;
        }
	}

}
