/*
 * Property and context type identifiers shared by the CryptoAPI wrappers.
 */
namespace com.DraneBex.Security.CryptoAPI
{
    internal class CryptoAPIConstants
    {
        public const int CERT_KEY_PROV_INFO_PROP_ID = 2;
        public const int CERT_STORE_CERTIFICATE_CONTEXT = 1;
    }
}
