/*
 * Stand-in for the parts of Windows CryptoAPI (crypt32.dll, advapi32.dll, cryptui.dll) that
 * the program calls, for running it under Mono. Built into libcrypt32.so, libadvapi32.so and
 * libcryptui.so beside DSig.exe; certificates are parsed and printed with OpenSSL's libcrypto.
 *
 * A system store is the folder $CRYPTOAPI_STORE/<name>, each certificate a DER <file>.cer;
 * a <file>.prov beside it holds its key provider info (container, provider name, provider
 * type, one a line), as written by stubs/import-pfx. The dialogs print to the console.
 * Errors are returned through errno, which Mono reads as the last Win32 error.
 */
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/x509.h>

typedef uint32_t DWORD;
typedef uint8_t BYTE;
typedef int BOOL;
typedef uint16_t WCHAR;
typedef uintptr_t HCRYPTPROV, HCRYPTKEY;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_CANCELLED 1223
#define NTE_BAD_TYPE 0x8009000A
#define NTE_BAD_ALGID 0x80090008
#define NTE_BAD_PROV_TYPE 0x80090014
#define CRYPT_E_NOT_FOUND 0x80092004
#define CRYPT_E_ASN1_BADTAG 0x8009310B

#define CERT_KEY_PROV_INFO_PROP_ID 2
#define CERT_STORE_CERTIFICATE_CONTEXT 1
#define PROV_RSA_FULL 1
#define PUBLICKEYBLOB 6
#define CUR_BLOB_VERSION 2
#define CALG_RSA_KEYX 0xA400
#define RSA1 0x31415352
#define AT_KEYEXCHANGE 1

typedef struct { DWORD cbData; BYTE *pbData; } CRYPT_DATA_BLOB;
typedef struct { DWORD cbData; BYTE *pbData; DWORD cUnusedBits; } CRYPT_BIT_BLOB;
typedef struct { char *pszObjId; CRYPT_DATA_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { CRYPT_ALGORITHM_IDENTIFIER Algorithm; CRYPT_BIT_BLOB PublicKey; } CERT_PUBLIC_KEY_INFO;
typedef struct { DWORD dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    DWORD dwVersion;
    CRYPT_DATA_BLOB SerialNumber;
    CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
    CRYPT_DATA_BLOB Issuer;
    FILETIME NotBefore, NotAfter;
    CRYPT_DATA_BLOB Subject;
    CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
    CRYPT_BIT_BLOB IssuerUniqueId, SubjectUniqueId;
    DWORD cExtension;
    void *rgExtension;
} CERT_INFO;

typedef struct {
    DWORD dwCertEncodingType;
    BYTE *pbCertEncoded;
    DWORD cbCertEncoded;
    CERT_INFO *pCertInfo;
    void *hCertStore;
} CERT_CONTEXT;

typedef struct {
    WCHAR *pwszContainerName, *pwszProvName;
    DWORD dwProvType, dwFlags, cProvParam;
    void *rgProvParam;
    DWORD dwKeySpec;
} CRYPT_KEY_PROV_INFO;

/* A context as the caller sees it, followed by what the stand-in keeps for it. */
typedef struct {
    CERT_CONTEXT context;
    CERT_INFO info;
    X509 *x509;
    int references;
    char *container, *provider; /* UTF-16LE, NULL without key provider info */
    size_t container_size, provider_size;
    DWORD provider_type;
} Certificate;

typedef struct {
    Certificate **certificates;
    size_t count;
    int open;
} Store;

static BOOL fail(DWORD code)
{
    errno = (int)code;
    return 0;
}

/* Converts between UTF-8 and UTF-16LE; the result ends in two zero bytes. */
static char *convert(const char *to, const char *from, const char *in, size_t size, size_t *converted)
{
    size_t room = 2 * size + 4;
    char *out = calloc(room, 1), *next = out, *source = (char *)in;
    iconv_t cd = iconv_open(to, from);
    room -= 2;
    iconv(cd, &source, &size, &next, &room);
    iconv_close(cd);
    if (converted)
        *converted = next - out + 2;
    return out;
}

static char *narrow(const WCHAR *text)
{
    size_t length = 0;
    while (text && text[length])
        length++;
    return convert("UTF-8", "UTF-16LE", (const char *)text, 2 * length, NULL);
}

static Certificate *create_certificate(const BYTE *encoded, DWORD size)
{
    const unsigned char *p = encoded;
    X509 *x509 = d2i_X509(NULL, &p, size);
    if (!x509)
        return NULL;
    Certificate *c = calloc(1, sizeof *c);
    c->x509 = x509;
    c->references = 1;
    c->context.dwCertEncodingType = 1; /* X509_ASN_ENCODING */
    c->context.cbCertEncoded = size;
    c->context.pbCertEncoded = malloc(size);
    memcpy(c->context.pbCertEncoded, encoded, size);
    c->context.pCertInfo = &c->info;
    c->info.dwVersion = X509_get_version(x509);

    const ASN1_OBJECT *algorithm;
    const unsigned char *key;
    int key_size, parameters_type;
    const void *parameters;
    X509_ALGOR *algor;
    X509_PUBKEY_get0_param(NULL, &key, &key_size, &algor, X509_get_X509_PUBKEY(x509));
    X509_ALGOR_get0(&algorithm, &parameters_type, &parameters, algor);
    CERT_PUBLIC_KEY_INFO *info = &c->info.SubjectPublicKeyInfo;
    info->Algorithm.pszObjId = malloc(80);
    OBJ_obj2txt(info->Algorithm.pszObjId, 80, algorithm, 1);
    if (parameters_type != V_ASN1_UNDEF) {
        ASN1_TYPE *type = ASN1_TYPE_new();
        ASN1_TYPE_set1(type, parameters_type, parameters);
        info->Algorithm.Parameters.pbData = NULL;
        info->Algorithm.Parameters.cbData = i2d_ASN1_TYPE(type, &info->Algorithm.Parameters.pbData);
        ASN1_TYPE_free(type);
    }
    info->PublicKey.cbData = key_size;
    info->PublicKey.pbData = malloc(key_size);
    memcpy(info->PublicKey.pbData, key, key_size);
    return c;
}

static void read_provider_info(Certificate *c, const char *path)
{
    FILE *f = fopen(path, "r");
    char container[1024], provider[1024], type[32];
    if (!f)
        return;
    if (fgets(container, sizeof container, f) && fgets(provider, sizeof provider, f) && fgets(type, sizeof type, f)) {
        container[strcspn(container, "\n")] = 0;
        provider[strcspn(provider, "\n")] = 0;
        c->container = convert("UTF-16LE", "UTF-8", container, strlen(container), &c->container_size);
        c->provider = convert("UTF-16LE", "UTF-8", provider, strlen(provider), &c->provider_size);
        c->provider_type = strtoul(type, NULL, 10);
    }
    fclose(f);
}

static int is_certificate_file(const struct dirent *entry)
{
    size_t length = strlen(entry->d_name);
    return length > 4 && strcmp(entry->d_name + length - 4, ".cer") == 0;
}

/* crypt32.dll */

void *CertOpenSystemStoreW(HCRYPTPROV hProv, const WCHAR *szSubsystemProtocol)
{
    const char *root = getenv("CRYPTOAPI_STORE");
    if (!root) {
        fail(ERROR_FILE_NOT_FOUND);
        return NULL;
    }
    char *name = narrow(szSubsystemProtocol), folder[4096], path[4096 + 256];
    snprintf(folder, sizeof folder, "%s/%s", root, name);
    free(name);

    Store *store = calloc(1, sizeof *store);
    struct dirent **entries;
    int count = scandir(folder, &entries, is_certificate_file, alphasort);
    store->open = 1;
    store->certificates = calloc(count > 0 ? count : 1, sizeof *store->certificates);
    for (int i = 0; i < count; i++) {
        snprintf(path, sizeof path, "%s/%s", folder, entries[i]->d_name);
        free(entries[i]);
        FILE *f = fopen(path, "rb");
        BYTE encoded[65536];
        size_t size = f ? fread(encoded, 1, sizeof encoded, f) : 0;
        if (f)
            fclose(f);
        Certificate *c = create_certificate(encoded, size);
        if (!c)
            continue;
        strcpy(path + strlen(path) - 4, ".prov");
        read_provider_info(c, path);
        c->context.hCertStore = store;
        store->certificates[store->count++] = c;
    }
    if (count >= 0)
        free(entries);
    return store;
}

CERT_CONTEXT *CertDuplicateCertificateContext(CERT_CONTEXT *pCertContext)
{
    if (pCertContext)
        ((Certificate *)pCertContext)->references++;
    return pCertContext;
}

BOOL CertFreeCertificateContext(CERT_CONTEXT *pCertContext)
{
    Certificate *c = (Certificate *)pCertContext;
    if (c && --c->references == 0) {
        X509_free(c->x509);
        free(c->context.pbCertEncoded);
        free(c->info.SubjectPublicKeyInfo.Algorithm.pszObjId);
        OPENSSL_free(c->info.SubjectPublicKeyInfo.Algorithm.Parameters.pbData);
        free(c->info.SubjectPublicKeyInfo.PublicKey.pbData);
        free(c->container);
        free(c->provider);
        free(c);
    }
    return 1;
}

CERT_CONTEXT *CertEnumCertificatesInStore(Store *hCertStore, CERT_CONTEXT *pPrevCertContext)
{
    size_t next = 0;
    if (pPrevCertContext) {
        while (next < hCertStore->count && &hCertStore->certificates[next]->context != pPrevCertContext)
            next++;
        next++;
        CertFreeCertificateContext(pPrevCertContext);
    }
    if (!hCertStore->open || next >= hCertStore->count) {
        fail(CRYPT_E_NOT_FOUND);
        return NULL;
    }
    return CertDuplicateCertificateContext(&hCertStore->certificates[next]->context);
}

/* The store itself stays allocated: its contexts point to it, and it may be closed twice. */
BOOL CertCloseStore(Store *hCertStore, DWORD dwFlags)
{
    if (hCertStore && hCertStore->open) {
        hCertStore->open = 0;
        for (size_t i = 0; i < hCertStore->count; i++)
            CertFreeCertificateContext(&hCertStore->certificates[i]->context);
        free(hCertStore->certificates);
        hCertStore->certificates = NULL;
        hCertStore->count = 0;
    }
    return 1;
}

BOOL CertGetCertificateContextProperty(CERT_CONTEXT *pCertContext, DWORD dwPropId, void *pvData, DWORD *pcbData)
{
    Certificate *c = (Certificate *)pCertContext;
    if (dwPropId != CERT_KEY_PROV_INFO_PROP_ID || !c->container)
        return fail(CRYPT_E_NOT_FOUND);
    DWORD size = sizeof(CRYPT_KEY_PROV_INFO) + c->container_size + c->provider_size;
    if (!pvData) {
        *pcbData = size;
        return 1;
    }
    if (*pcbData < size) {
        *pcbData = size;
        return fail(ERROR_MORE_DATA);
    }
    CRYPT_KEY_PROV_INFO *info = pvData;
    memset(info, 0, sizeof *info);
    info->pwszContainerName = (WCHAR *)(info + 1);
    memcpy(info->pwszContainerName, c->container, c->container_size);
    info->pwszProvName = (WCHAR *)((char *)info->pwszContainerName + c->container_size);
    memcpy(info->pwszProvName, c->provider, c->provider_size);
    info->dwProvType = c->provider_type;
    info->dwKeySpec = AT_KEYEXCHANGE;
    *pcbData = size;
    return 1;
}

CERT_CONTEXT *CertCreateCertificateContext(DWORD dwCertEncodingType, const BYTE *pbCertEncoded, DWORD cbCertEncoded)
{
    Certificate *c = create_certificate(pbCertEncoded, cbCertEncoded);
    if (!c) {
        fail(CRYPT_E_ASN1_BADTAG);
        return NULL;
    }
    return &c->context;
}

/* The key handle is the EVP_PKEY of the RSA public key. */
BOOL CryptImportPublicKeyInfo(HCRYPTPROV hCryptProv, DWORD dwCertEncodingType, CERT_PUBLIC_KEY_INFO *pInfo, HCRYPTKEY *phKey)
{
    if (strcmp(pInfo->Algorithm.pszObjId, "1.2.840.113549.1.1.1") != 0)
        return fail(NTE_BAD_ALGID);
    const unsigned char *p = pInfo->PublicKey.pbData;
    EVP_PKEY *key = d2i_PublicKey(EVP_PKEY_RSA, NULL, &p, pInfo->PublicKey.cbData);
    if (!key)
        return fail(CRYPT_E_ASN1_BADTAG);
    *phKey = (HCRYPTKEY)key;
    return 1;
}

/* advapi32.dll */

BOOL CryptAcquireContextW(HCRYPTPROV *phProv, const WCHAR *szContainer, const WCHAR *szProvider, DWORD dwProvType, DWORD dwFlags)
{
    if (dwProvType != PROV_RSA_FULL)
        return fail(NTE_BAD_PROV_TYPE);
    DWORD *provider = malloc(sizeof *provider);
    *provider = dwProvType;
    *phProv = (HCRYPTPROV)provider;
    return 1;
}

BOOL CryptReleaseContext(HCRYPTPROV hProv, DWORD dwFlags)
{
    free((void *)hProv);
    return 1;
}

/* A PUBLICKEYBLOB: BLOBHEADER, RSAPUBKEY, then the modulus little-endian. */
BOOL CryptExportKey(HCRYPTKEY hKey, HCRYPTKEY hExpKey, DWORD dwBlobType, DWORD dwFlags, BYTE *pbData, DWORD *pdwDataLen)
{
    if (dwBlobType != PUBLICKEYBLOB)
        return fail(NTE_BAD_TYPE);
    BIGNUM *modulus = NULL, *exponent = NULL;
    EVP_PKEY_get_bn_param((EVP_PKEY *)hKey, OSSL_PKEY_PARAM_RSA_N, &modulus);
    EVP_PKEY_get_bn_param((EVP_PKEY *)hKey, OSSL_PKEY_PARAM_RSA_E, &exponent);
    DWORD bits = BN_num_bits(modulus), size = 20 + (bits + 7) / 8;
    BOOL done = 1;
    if (!pbData) {
        *pdwDataLen = size;
    } else if (*pdwDataLen < size) {
        *pdwDataLen = size;
        done = fail(ERROR_MORE_DATA);
    } else {
        DWORD header[5] = { PUBLICKEYBLOB | CUR_BLOB_VERSION << 8, CALG_RSA_KEYX, RSA1, bits, (DWORD)BN_get_word(exponent) };
        memcpy(pbData, header, sizeof header);
        BN_bn2lebinpad(modulus, pbData + 20, (bits + 7) / 8);
        *pdwDataLen = size;
    }
    BN_free(modulus);
    BN_free(exponent);
    return done;
}

/* cryptui.dll */

/* The certificate view prints its title and the certificate to standard output. */
BOOL CryptUIDlgViewContext(DWORD dwContextType, const CERT_CONTEXT *pvContext, void *hwnd, const WCHAR *pwszTitle, DWORD dwFlags, void *pvReserved)
{
    if (dwContextType != CERT_STORE_CERTIFICATE_CONTEXT || !pvContext)
        return fail(ERROR_INVALID_PARAMETER);
    char *title = narrow(pwszTitle);
    printf("%s\n", title);
    free(title);
    X509_print_fp(stdout, ((const Certificate *)pvContext)->x509);
    fflush(stdout);
    return 1;
}

/* The selection dialog lists the store on standard error and reads the number chosen from
   standard input; anything else is a cancel. */
CERT_CONTEXT *CryptUIDlgSelectCertificateFromStore(Store *hCertStore, void *hwnd, const WCHAR *pwszTitle, const WCHAR *pwszDisplayString, DWORD dwDontUseColumn, DWORD dwFlags, void *pvReserved)
{
    char *title = narrow(pwszTitle), *message = narrow(pwszDisplayString), answer[32];
    fprintf(stderr, "%s\n%s\n", title, message);
    free(title);
    free(message);
    for (size_t i = 0; i < hCertStore->count; i++) {
        fprintf(stderr, "%zu. ", i + 1);
        X509_NAME_print_ex_fp(stderr, X509_get_subject_name(hCertStore->certificates[i]->x509), 0, XN_FLAG_RFC2253 & ~ASN1_STRFLGS_ESC_MSB);
        fprintf(stderr, "\n");
    }
    fflush(stderr);
    long choice = fgets(answer, sizeof answer, stdin) ? strtol(answer, NULL, 10) : 0;
    if (choice < 1 || (size_t)choice > hCertStore->count) {
        fail(ERROR_CANCELLED);
        return NULL;
    }
    return CertDuplicateCertificateContext(&hCertStore->certificates[choice - 1]->context);
}
