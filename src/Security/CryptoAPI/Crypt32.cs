/*
 * Declares the native calls that walk a store's certificates, copy, build and free certificate
 * contexts, and read their properties. It also declares the calls that acquire a provider, import
 * a public key and export it as a blob, along with the encoding, provider and blob constants those
 * calls take.
 */
using System;
using System.Runtime.InteropServices;

namespace com.DraneBex.Security.CryptoAPI
{
    /// <summary>
    /// Certificate and key calls of crypt32.dll and advapi32.dll, with BOOL results as bool.
    /// </summary>
    internal class Crypt32
    {
        public const int X509_ASN_ENCODING = 0x00000001;
        public const int PKCS_7_ASN_ENCODING = 0x00010000;
        public const int PROV_RSA_FULL = 1;
        public const int CRYPT_NEWKEYSET = 0x00000008;
        public const uint PUBLICKEYBLOB = 0x6;

        /// <summary>
        /// Pass IntPtr.Zero to get the first certificate; each call releases the context passed in
        /// and returns IntPtr.Zero after the last one, so a context kept past the loop must be
        /// duplicated.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);

        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId, IntPtr pvData, ref uint pcbData);

        /// <summary>
        /// The returned context belongs to the caller and is released with
        /// CertFreeCertificateContext.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern IntPtr CertCreateCertificateContext(int dwCertEncodingType, byte[] pbCertEncoded, int cbCertEncoded);

        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern bool CryptImportPublicKeyInfo(IntPtr hCryptProv, int dwCertEncodingType, IntPtr pInfo, ref IntPtr phKey);

        [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        public static extern bool CryptAcquireContext(ref IntPtr phProv, string szContainer, string szProvider, int dwProvType, int dwFlags);

        /// <summary>
        /// As with the property call, a null pbData asks only for the blob length.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern bool CryptExportKey(IntPtr hKey, IntPtr hExpKey, uint dwBlobType, uint dwFlags, IntPtr pbData, ref uint pdwDataLen);

        [DllImport("advapi32.dll", SetLastError=true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);
    }
}
