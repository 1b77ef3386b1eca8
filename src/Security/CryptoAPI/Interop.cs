/*
 * Declares managed mirrors of native CryptoAPI structures, so that certificate contexts, key
 * provider info, names, extensions, and chain and policy parameters can be passed to or read from
 * native calls. Sequential layout places fields in declaration order with native alignment.
 * Reordering, retyping or removing a field therefore shifts every later offset that the native
 * side reads. Pointer members are IntPtr, which is 4 bytes in a 32-bit process and 8 in a 64-bit
 * one, and the data behind them stays in native memory to be read through Marshal.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace com.DraneBex.Security.CryptoAPI
{
    /// <summary>
    /// The fields follow the key blob header (type, version, reserved, algorithm id) and then the
    /// public key header (magic, bit length, public exponent). The modulus bytes that follow in a
    /// real blob are not part of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    internal struct PUBLIC_KEY_BLOB {
        public byte        bType;
        public byte        bVersion;
        public short       reserved;
        public int         aiKeyAlg;
        public int         magic;
        public int         bitlen;
        public int         pubexp;
    }

    /// <summary>
    /// No CharSet is set, so each ByValTStr field marshals as an inline ANSI buffer of 20 or 40
    /// one-byte characters. dwNameLen and dwLongNameLen carry the lengths reported by the native
    /// side.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PROV_ENUMALGS_EX
    {
        public int aiAlgid;
        public int dwDefaultLen;
        public int dwMinLen;
        public int dwMaxLen;
        public int dwProtocols;
        public int dwNameLen;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=20)]
        public string  szName;
        public int dwLongNameLen;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=40)]
        public string  szLongName;
    }

    // CryptAcquireContext
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    internal struct CRYPT_KEY_PROV_INFO 
    {
        /// <summary>
        /// Field order must match the native struct. GetCSPName reads pwszProvName as the second
        /// pointer, at offset IntPtr.Size.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public  string pwszContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public  string    pwszProvName;
        public  int    dwProvType;
        public  int    dwFlags;
        public  int    cProvParam;
        public  IntPtr rgProvParam;
        public  int    dwKeySpec;
    }

    // PFX Support
    [StructLayout(LayoutKind.Sequential)]
    internal struct DataBlob {
        /// <summary>
        /// cbData is the byte count at pbData. The struct holds only the pointer, so whoever
        /// allocated that memory must free it.
        /// </summary>
        public int    cbData;
        public IntPtr    pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TrustListUsage {
        /// <summary>
        /// The number of entries in the array that rgpszUsageIdentifier points to.
        /// </summary>
        public int         cUsageIdentifier;
        public IntPtr      rgpszUsageIdentifier;       // PPSTR
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateContext {
        public int    dwCertEncodingType;
        public IntPtr    pbCertEncoded;
        public int    cbCertEncoded;
        public IntPtr    pCertInfo;
        public IntPtr    hCertStore;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateExtension {
        public IntPtr     pszObjId;
        public int    fCritical;
        public int    cbData;
        public IntPtr    pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ChainParameters {
        /// <summary>
        /// The three RequestedUsage fields are written out inline in place of the nested
        /// usage-match struct, so no nested type is needed to get the native layout. cbSize should
        /// hold Marshal.SizeOf(typeof(ChainParameters)).
        /// </summary>
        public int    cbSize;
        public int    RequestedUsagedwType;
        public int    RequestedUsagecUsageIdentifier;
        public IntPtr RequestedUsagergpszUsageIdentifier;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ChainPolicyParameters {
        public int    cbSize;
        public int    dwFlags;
        public IntPtr pvExtraPolicyPara;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ChainPolicyStatus {
        /// <summary>
        /// dwError holds the policy verdict, and lChainIndex and lElementIndex locate the chain
        /// element it refers to.
        /// </summary>
        public int    cbSize;
        public int    dwError;
        public int    lChainIndex;
        public int    lElementIndex;
        public IntPtr pvExtraPolicyStatus;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SslPolicyParameters {
        public int    cbSize;
        public int    dwAuthType;
        public int    fdwChecks;
        public IntPtr pwszServerName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CERT_EXTENSION {
        /// <summary>
        /// Same layout as CertificateExtension, with the value blob's byte count and pointer
        /// written out as two fields.
        /// </summary>
        public IntPtr    pszObjId;
        public int    fCritical;
        public int    ValuecbData;
        public IntPtr    ValuepbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateNameValue {
        public int    dwValueType;
        public int    cbData;
        public IntPtr    pbData;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CertificateNameInfo {
        /// <summary>
        /// A decoded name is a count/pointer pair to RelativeDistinguishedName entries, and each of
        /// those points to RdnAttribute entries. To walk either array, step the IntPtr by
        /// Marshal.SizeOf of the element type.
        /// </summary>
        public int    cRDN;
        public IntPtr    rgRDN;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RelativeDistinguishedName {
        public int    cRDNAttr;
        public IntPtr    rgRDNAttr;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RdnAttribute {
        public IntPtr    pszObjId;
        public int    dwValueType;
        public int    cbData;
        public IntPtr    pbData;
    }
}
