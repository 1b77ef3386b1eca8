/*
 * Declares the native calls for opening and closing a system certificate store, reading a
 * certificate context property, and showing the system dialogs that pick a certificate from a
 * store or display one. Callers pass handles and contexts as raw IntPtr values and manage their
 * lifetime themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace com.DraneBex.Security.CryptoAPI
{
    /// <summary>
    /// Store, property and dialog calls as SignerCertificate and FormSigner make them; BOOL
    /// results that are compared with 0 stay int.
    /// </summary>
    internal class CAPIFunctions
    {
        public const int CERT_KEY_PROV_INFO_PROP_ID = CryptoAPIConstants.CERT_KEY_PROV_INFO_PROP_ID;

        [DllImport("crypt32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        public static extern IntPtr CertOpenSystemStore(IntPtr hProv, string szSubsystemProtocol);

        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern bool CertCloseStore(IntPtr hCertStore, int dwFlags);

        /// <summary>
        /// With pvData as IntPtr.Zero the call only writes the needed size to pcbData, so a second
        /// call with a buffer of that size reads the property.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError=true)]
        public static extern int CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId, IntPtr pvData, ref int pcbData);

        [DllImport("cryptui.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        public static extern IntPtr CryptUIDlgSelectCertificateFromStore(IntPtr hCertStore, IntPtr hwnd, string pwszTitle, string pwszDisplayString, uint dwDontUseColumn, uint dwFlags, IntPtr pvReserved);

        [DllImport("cryptui.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        public static extern bool CryptUIDlgViewContext(int dwContextType, IntPtr pvContext, IntPtr hwnd, string pwszTitle, int dwFlags, IntPtr pvReserved);
    }
}
