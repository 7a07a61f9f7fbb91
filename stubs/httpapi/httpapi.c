/*
 * Stand-in for Windows' httpapi.dll (the http.sys configuration API), for Mono on Linux. It is NOT
 * http.sys. Only the functions zentenix.system.Network.HttpApi calls are exported, and only
 * the SSL certificate bindings (HttpServiceConfigSSLCertInfo by ip:port, HttpServiceConfigSslSniCertInfo
 * by host:port); other configuration ids return ERROR_INVALID_PARAMETER.
 *
 * Bindings are kept where http.sys keeps them on Windows, HKLM\SYSTEM\CurrentControlSet\Services\HTTP\
 * Parameters\SslBindingInfo and SslSniBindingInfo, here in Mono's file-backed registry
 * ($MONO_REGISTRY_PATH or /etc/mono/registry, LocalMachine, one values.xml per key), so that the
 * registry code in zentenix.system's CertificateBindingUtilities and stubs/bin/netsh.exe see the same bindings.
 *
 * A binding is then what Mono's HttpListener serves: it reads the certificate and key for a port from
 * ~/.config/.mono/httplistener/<port>.cer (DER) and <port>.pvk. On a set, the certificate is looked up
 * by thumbprint (SHA-1 of the DER) in Mono's LocalMachine store (/usr/share/.mono/certs/<store>, Root
 * being "Trust"), its private key among Mono's key pairs (the keypairs folder, matched by modulus), and both
 * files are written for the port. Mono has no SNI: a host binding serves its port for every host. On a
 * delete the port's files go when no binding is left on that port, else they are written from one that is.
 */
#include <arpa/inet.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS             0u
#define ERROR_FILE_NOT_FOUND      2u
#define ERROR_ACCESS_DENIED       5u
#define ERROR_INVALID_PARAMETER   87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_ALREADY_EXISTS      183u
#define ERROR_NO_MORE_ITEMS       259u
#define ERROR_NO_SUCH_LOGON_SESSION 1312u /* what http.sys returns when the certificate or key can't be had */

#define CONFIG_SSL 1
#define CONFIG_SNI 5
#define QUERY_EXACT 0
#define QUERY_NEXT 1
#define WIN_AF_INET 2
#define WIN_AF_INET6 23

#define MONO_MACHINE_DIR "/usr/share/.mono"

typedef struct { uint16_t major, minor; } HTTPAPI_VERSION;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct {
    int32_t SslHashLength; void *pSslHash; GUID AppId; uint16_t *pSslCertStoreName;
    uint32_t DefaultCertCheckMode; int32_t DefaultRevocationFreshnessTime;
    int32_t DefaultRevocationUrlRetrievalTimeout; uint16_t *pDefaultSslCtlIdentifier;
    uint16_t *pDefaultSslCtlStoreName; uint32_t DefaultFlags;
} SSL_PARAM;
typedef struct { uint8_t *pIpPort; } SSL_KEY;
typedef struct { SSL_KEY KeyDesc; SSL_PARAM ParamDesc; } SSL_SET;
typedef struct { int32_t QueryDesc; SSL_KEY KeyDesc; uint32_t dwToken; } SSL_QUERY;
typedef struct { int16_t ss_family; uint8_t pad1[6]; int64_t align; uint8_t pad2[112]; } SOCKADDR_STORAGE;
typedef struct { SOCKADDR_STORAGE IpPort; uint16_t *Host; } SNI_KEY;
typedef struct { SNI_KEY KeyDesc; SSL_PARAM ParamDesc; } SNI_SET;
typedef struct { int32_t QueryDesc; SNI_KEY KeyDesc; uint32_t dwToken; } SNI_QUERY;

/* A binding as kept in the registry. */
typedef struct {
    char key[300];          /* "ip:port" or "host:port", the registry key name */
    uint8_t hash[64]; int hashLength;
    uint8_t appId[16];
    char store[64];
    uint32_t checkMode, flags;
} BINDING;

/* ---- small helpers: SHA-1, base64 ---- */

#define ROL(v, n) (((v) << (n)) | ((v) >> (32 - (n))))
static void sha1(const uint8_t *data, size_t length, uint8_t out[20])
{
    uint32_t h[5] = { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 }, w[80];
    size_t total = ((length + 8) / 64 + 1) * 64, i, j;
    uint8_t *m = calloc(1, total);
    memcpy(m, data, length);
    m[length] = 0x80;
    for (i = 0; i < 8; i++) m[total - 1 - i] = (uint8_t)(((uint64_t)length * 8) >> (8 * i));
    for (i = 0; i < total; i += 64) {
        uint32_t a = h[0], b = h[1], c = h[2], d = h[3], e = h[4], f, k, t;
        for (j = 0; j < 16; j++) w[j] = (uint32_t)m[i + 4 * j] << 24 | m[i + 4 * j + 1] << 16 | m[i + 4 * j + 2] << 8 | m[i + 4 * j + 3];
        for (j = 16; j < 80; j++) w[j] = ROL(w[j - 3] ^ w[j - 8] ^ w[j - 14] ^ w[j - 16], 1);
        for (j = 0; j < 80; j++) {
            if (j < 20) { f = (b & c) | (~b & d); k = 0x5A827999; }
            else if (j < 40) { f = b ^ c ^ d; k = 0x6ED9EBA1; }
            else if (j < 60) { f = (b & c) | (b & d) | (c & d); k = 0x8F1BBCDC; }
            else { f = b ^ c ^ d; k = 0xCA62C1D6; }
            t = ROL(a, 5) + f + e + k + w[j]; e = d; d = c; c = ROL(b, 30); b = a; a = t;
        }
        h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e;
    }
    free(m);
    for (i = 0; i < 20; i++) out[i] = (uint8_t)(h[i / 4] >> (24 - 8 * (i % 4)));
}

static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

static void base64Encode(const uint8_t *in, int length, char *out)
{
    int i;
    for (i = 0; i < length; i += 3) {
        uint32_t v = in[i] << 16 | (i + 1 < length ? in[i + 1] << 8 : 0) | (i + 2 < length ? in[i + 2] : 0);
        *out++ = B64[v >> 18 & 63]; *out++ = B64[v >> 12 & 63];
        *out++ = i + 1 < length ? B64[v >> 6 & 63] : '=';
        *out++ = i + 2 < length ? B64[v & 63] : '=';
    }
    *out = 0;
}

/* Decodes up to the first character that is neither base64 nor white space; returns the length. */
static int base64Decode(const char *in, uint8_t *out, int max)
{
    uint32_t v = 0; int bits = 0, n = 0; const char *p;
    for (; *in && *in != '<' && *in != '='; in++) {
        if ((p = strchr(B64, *in)) == NULL || *in == 0) continue;
        v = v << 6 | (uint32_t)(p - B64); bits += 6;
        if (bits >= 8) { bits -= 8; if (n < max) out[n++] = (uint8_t)(v >> bits); }
    }
    return n;
}

/* ---- strings ---- */

static void wideToUtf8(const uint16_t *w, char *out, size_t max)
{
    size_t n = 0;
    for (; w != NULL && *w && n + 4 < max; w++) {
        if (*w < 0x80) out[n++] = (char)*w;
        else if (*w < 0x800) { out[n++] = (char)(0xC0 | *w >> 6); out[n++] = (char)(0x80 | (*w & 63)); }
        else { out[n++] = (char)(0xE0 | *w >> 12); out[n++] = (char)(0x80 | (*w >> 6 & 63)); out[n++] = (char)(0x80 | (*w & 63)); }
    }
    out[n] = 0;
}

/* Writes s as UTF-16 at *cursor and moves the cursor on; returns where it was written. */
static uint16_t *putWide(uint8_t **cursor, const char *s)
{
    uint16_t *w = (uint16_t *)*cursor; size_t i, n = strlen(s);
    for (i = 0; i < n; i++) w[i] = (uint8_t)s[i];
    w[n] = 0;
    *cursor += (n + 1) * 2;
    return w;
}

static void lower(char *s) { for (; *s; s++) if (*s >= 'A' && *s <= 'Z') *s += 32; }

/* ---- the registry (Mono's file-backed layout) ---- */

static void registryDir(int configId, char *out, size_t max)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    snprintf(out, max, "%s/LocalMachine/system/currentcontrolset/services/http/parameters/%s",
        root != NULL && *root ? root : "/etc/mono/registry", configId == CONFIG_SSL ? "sslbindinginfo" : "sslsnibindinginfo");
}

static void makeDirs(const char *path)
{
    char p[1024]; char *s;
    snprintf(p, sizeof(p), "%s", path);
    for (s = p + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    mkdir(p, 0755);
}

/* Returns the text after name="<value>" up to the next '<', or NULL. */
static const char *findValue(const char *xml, const char *name)
{
    char pattern[80]; const char *p;
    snprintf(pattern, sizeof(pattern), "name=\"%s\"", name);
    if ((p = strstr(xml, pattern)) == NULL || (p = strchr(p, '>')) == NULL) return NULL;
    return p + 1;
}

static int readBinding(int configId, const char *key, BINDING *b)
{
    char dir[1024], path[1400], xml[8192]; const char *v; size_t n; FILE *f;
    registryDir(configId, dir, sizeof(dir));
    snprintf(path, sizeof(path), "%s/%s/values.xml", dir, key);
    if ((f = fopen(path, "r")) == NULL) return 0;
    n = fread(xml, 1, sizeof(xml) - 1, f); xml[n] = 0; fclose(f);
    memset(b, 0, sizeof(*b));
    snprintf(b->key, sizeof(b->key), "%s", key);
    if ((v = findValue(xml, "SslCertHash")) != NULL) b->hashLength = base64Decode(v, b->hash, sizeof(b->hash));
    if ((v = findValue(xml, "AppId")) != NULL) base64Decode(v, b->appId, 16);
    if ((v = findValue(xml, "SslCertStoreName")) != NULL) sscanf(v, "%63[^<]", b->store);
    if ((v = findValue(xml, "DefaultSslCertCheckMode")) != NULL) b->checkMode = (uint32_t)strtoul(v, NULL, 10);
    if ((v = findValue(xml, "DefaultFlags")) != NULL) b->flags = (uint32_t)strtoul(v, NULL, 10);
    return 1;
}

static int writeBinding(int configId, const BINDING *b)
{
    char dir[1400], hash[100], appId[30]; FILE *f;
    registryDir(configId, dir, sizeof(dir));
    snprintf(dir + strlen(dir), sizeof(dir) - strlen(dir), "/%s", b->key);
    makeDirs(dir);
    strcat(dir, "/values.xml");
    if ((f = fopen(dir, "w")) == NULL) return 0;
    base64Encode(b->hash, b->hashLength, hash);
    base64Encode(b->appId, 16, appId);
    fprintf(f, "<values>\n<value name=\"SslCertHash\"\ntype=\"bytearray\">%s</value>\n"
               "<value name=\"AppId\"\ntype=\"bytearray\">%s</value>\n"
               "<value name=\"SslCertStoreName\"\ntype=\"string\">%s</value>\n"
               "<value name=\"DefaultSslCertCheckMode\"\ntype=\"int\">%u</value>\n"
               "<value name=\"DefaultFlags\"\ntype=\"int\">%u</value>\n</values>\n",
        hash, appId, b->store, b->checkMode, b->flags);
    return fclose(f) == 0;
}

static int removeBinding(int configId, const char *key)
{
    char dir[1024], path[1400];
    registryDir(configId, dir, sizeof(dir));
    snprintf(path, sizeof(path), "%s/%s/values.xml", dir, key);
    if (unlink(path) != 0) return 0;
    snprintf(path, sizeof(path), "%s/%s", dir, key);
    rmdir(path);
    return 1;
}

static int compareNames(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* The index-th key (in name order) of a binding branch that holds a values.xml. */
static int nthBinding(int configId, uint32_t index, BINDING *b)
{
    char dir[1024], *names[1024]; int count = 0, found = 0, i; DIR *d; struct dirent *e;
    registryDir(configId, dir, sizeof(dir));
    if ((d = opendir(dir)) == NULL) return 0;
    while ((e = readdir(d)) != NULL && count < 1024)
        if (e->d_name[0] != '.') names[count++] = strdup(e->d_name);
    closedir(d);
    qsort(names, count, sizeof(char *), compareNames);
    for (i = 0; i < count; i++) {
        if (!found && readBinding(configId, names[i], b) && index-- == 0) found = 1;
        free(names[i]);
    }
    return found;
}

/* ---- keys from the callers' structures ---- */

static int sockaddrKey(const uint8_t *sa, char *key, size_t max)
{
    char ip[INET6_ADDRSTRLEN]; int family = sa[0] | sa[1] << 8, port = sa[2] << 8 | sa[3];
    if (family == WIN_AF_INET && inet_ntop(AF_INET, sa + 4, ip, sizeof(ip)) != NULL)
        snprintf(key, max, "%s:%d", ip, port);
    else if (family == WIN_AF_INET6 && inet_ntop(AF_INET6, sa + 8, ip, sizeof(ip)) != NULL)
        snprintf(key, max, "[%s]:%d", ip, port);
    else
        return 0;
    return 1;
}

static int sniKey(const SNI_KEY *k, char *key, size_t max)
{
    char host[256];
    if (k->Host == NULL || k->IpPort.ss_family != WIN_AF_INET) return 0;
    wideToUtf8(k->Host, host, sizeof(host));
    if (!*host) return 0;
    snprintf(key, max, "%s:%d", host, k->IpPort.pad1[0] << 8 | k->IpPort.pad1[1]);
    lower(key);
    return 1;
}

static int keyPort(const char *key) { const char *c = strrchr(key, ':'); return c != NULL ? atoi(c + 1) : 0; }

/* ---- the certificate files Mono's HttpListener reads for a port ---- */

static void listenerPath(int port, const char *ext, char *out, size_t max)
{
    const char *xdg = getenv("XDG_CONFIG_HOME"), *home = getenv("HOME");
    char base[900];
    if (xdg != NULL && *xdg) snprintf(base, sizeof(base), "%s/.mono/httplistener", xdg);
    else snprintf(base, sizeof(base), "%s/.config/.mono/httplistener", home != NULL ? home : "");
    makeDirs(base);
    snprintf(out, max, "%s/%d.%s", base, port, ext);
}

static uint8_t *readFile(const char *path, long *length)
{
    FILE *f = fopen(path, "rb"); uint8_t *data;
    if (f == NULL) return NULL;
    fseek(f, 0, SEEK_END); *length = ftell(f); fseek(f, 0, SEEK_SET);
    data = malloc(*length + 1);
    if (fread(data, 1, *length, f) != (size_t)*length) { free(data); data = NULL; }
    else data[*length] = 0;
    fclose(f);
    return data;
}

static const uint8_t *memfind(const uint8_t *hay, long n, const uint8_t *needle, int m)
{
    long i;
    for (i = 0; i + m <= n; i++) if (memcmp(hay + i, needle, m) == 0) return hay + i;
    return NULL;
}

/* Writes one RSA component of Mono's key pair XML little-endian, padded to size bytes. */
static int putComponent(FILE *f, const char *xml, const char *tag, int size)
{
    char open[32]; const char *p; uint8_t v[1024]; int n, i;
    snprintf(open, sizeof(open), "<%s>", tag);
    if ((p = strstr(xml, open)) == NULL) return 0;
    n = base64Decode(p + strlen(open), v, sizeof(v));
    if (n > size) return 0;
    for (i = n - 1; i >= 0; i--) fputc(v[i], f);
    for (i = n; i < size; i++) fputc(0, f);
    return 1;
}

/* Finds the key pair whose modulus is in the certificate and writes it as a PVK file. */
static int writePvk(const uint8_t *cert, long certLength, const char *path)
{
    const char *dirs[2]; char home[900], file[1400]; int i, ok = 0;
    const char *xdg = getenv("XDG_CONFIG_HOME"), *h = getenv("HOME");
    if (xdg != NULL && *xdg) snprintf(home, sizeof(home), "%s/.mono/keypairs", xdg);
    else snprintf(home, sizeof(home), "%s/.config/.mono/keypairs", h != NULL ? h : "");
    dirs[0] = MONO_MACHINE_DIR "/keypairs"; dirs[1] = home;
    for (i = 0; i < 2 && !ok; i++) {
        DIR *d = opendir(dirs[i]); struct dirent *e;
        if (d == NULL) continue;
        while (!ok && (e = readdir(d)) != NULL) {
            long n; char *xml; const char *m; uint8_t modulus[1024], exponent[8]; int bytes, exponentLength, k; uint32_t pubexp = 0;
            snprintf(file, sizeof(file), "%s/%s", dirs[i], e->d_name);
            if (strstr(e->d_name, ".xml") == NULL || (xml = (char *)readFile(file, &n)) == NULL) continue;
            if ((m = strstr(xml, "<Modulus>")) != NULL && strstr(xml, "<D>") != NULL &&
                (bytes = base64Decode(m + 9, modulus, sizeof(modulus))) > 0 && memfind(cert, certLength, modulus, bytes) != NULL &&
                (m = strstr(xml, "<Exponent>")) != NULL && (exponentLength = base64Decode(m + 10, exponent, 4)) > 0) {
                FILE *f = fopen(path, "wb");
                uint32_t header[6] = { 0xb0b5f11e, 0, 1 /* AT_KEYEXCHANGE */, 0, 0, 20 + (uint32_t)bytes * 9 / 2 };
                uint8_t blob[8] = { 7 /* PRIVATEKEYBLOB */, 2, 0, 0, 0x00, 0xa4, 0, 0 /* CALG_RSA_KEYX */ };
                uint32_t rsa[3] = { 0x32415352 /* "RSA2" */, (uint32_t)bytes * 8, 0 };
                for (k = 0; k < exponentLength; k++) pubexp = pubexp << 8 | exponent[k];
                rsa[2] = pubexp;
                if (f != NULL) {
                    fwrite(header, 4, 6, f); fwrite(blob, 1, 8, f); fwrite(rsa, 4, 3, f);
                    ok = putComponent(f, xml, "Modulus", bytes) && putComponent(f, xml, "P", bytes / 2) &&
                         putComponent(f, xml, "Q", bytes / 2) && putComponent(f, xml, "DP", bytes / 2) &&
                         putComponent(f, xml, "DQ", bytes / 2) && putComponent(f, xml, "InverseQ", bytes / 2) &&
                         putComponent(f, xml, "D", bytes);
                    fclose(f);
                    if (!ok) unlink(path);
                }
            }
            free(xml);
        }
        closedir(d);
    }
    return ok;
}

/* Writes <port>.cer and <port>.pvk from the store certificate the binding names. */
static uint32_t writeListenerFiles(const BINDING *b)
{
    char dir[600], file[1400], cerPath[1000], pvkPath[1000]; DIR *d; struct dirent *e; int found = 0;
    snprintf(dir, sizeof(dir), MONO_MACHINE_DIR "/certs/%s", strcasecmp(b->store, "Root") == 0 ? "Trust" : b->store);
    if (b->hashLength != 20 || (d = opendir(dir)) == NULL) return ERROR_NO_SUCH_LOGON_SESSION;
    listenerPath(keyPort(b->key), "cer", cerPath, sizeof(cerPath));
    listenerPath(keyPort(b->key), "pvk", pvkPath, sizeof(pvkPath));
    while (!found && (e = readdir(d)) != NULL) {
        long n; uint8_t *der, digest[20];
        snprintf(file, sizeof(file), "%s/%s", dir, e->d_name);
        if (e->d_name[0] == '.' || (der = readFile(file, &n)) == NULL) continue;
        sha1(der, n, digest);
        if (memcmp(digest, b->hash, 20) == 0 && writePvk(der, n, pvkPath)) {
            FILE *f = fopen(cerPath, "wb");
            if (f != NULL) { found = fwrite(der, 1, n, f) == (size_t)n; fclose(f); }
        }
        free(der);
    }
    closedir(d);
    return found ? ERROR_SUCCESS : ERROR_NO_SUCH_LOGON_SESSION;
}

/* After a delete: the port is served from another binding on it, or not at all. */
static void refreshListenerFiles(int port)
{
    BINDING b; uint32_t i; int configIds[2] = { CONFIG_SSL, CONFIG_SNI }, c; char path[1000];
    for (c = 0; c < 2; c++)
        for (i = 0; nthBinding(configIds[c], i, &b); i++)
            if (keyPort(b.key) == port && writeListenerFiles(&b) == ERROR_SUCCESS) return;
    listenerPath(port, "cer", path, sizeof(path)); unlink(path);
    listenerPath(port, "pvk", path, sizeof(path)); unlink(path);
}

/* ---- the exported functions ---- */

uint32_t HttpInitialize(HTTPAPI_VERSION version, uint32_t flags, void *reserved)
{
    (void)reserved;
    return version.major >= 1 && (flags & 3u) != 0 && (flags & ~3u) == 0 ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

uint32_t HttpTerminate(uint32_t flags, void *reserved)
{
    (void)reserved;
    return (flags & 3u) != 0 ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

uint32_t HttpSetServiceConfiguration(void *service, int configId, void *info, int32_t length, void *overlapped)
{
    BINDING b, existing; const SSL_PARAM *param; uint32_t result;
    (void)service; (void)overlapped;
    memset(&b, 0, sizeof(b));
    if (configId == CONFIG_SSL && info != NULL && length >= (int32_t)sizeof(SSL_SET) && ((SSL_SET *)info)->KeyDesc.pIpPort != NULL &&
        sockaddrKey(((SSL_SET *)info)->KeyDesc.pIpPort, b.key, sizeof(b.key)))
        param = &((SSL_SET *)info)->ParamDesc;
    else if (configId == CONFIG_SNI && info != NULL && length >= (int32_t)sizeof(SNI_SET) && sniKey(&((SNI_SET *)info)->KeyDesc, b.key, sizeof(b.key)))
        param = &((SNI_SET *)info)->ParamDesc;
    else
        return ERROR_INVALID_PARAMETER;
    if (param->pSslHash == NULL || param->SslHashLength <= 0 || param->SslHashLength > (int32_t)sizeof(b.hash))
        return ERROR_INVALID_PARAMETER;
    if (readBinding(configId, b.key, &existing))
        return ERROR_ALREADY_EXISTS;
    memcpy(b.hash, param->pSslHash, param->SslHashLength);
    b.hashLength = param->SslHashLength;
    memcpy(b.appId, &param->AppId, 16);
    wideToUtf8(param->pSslCertStoreName, b.store, sizeof(b.store));
    if (!*b.store) strcpy(b.store, "My");
    b.checkMode = param->DefaultCertCheckMode;
    b.flags = param->DefaultFlags;
    if ((result = writeListenerFiles(&b)) != ERROR_SUCCESS)
        return result;
    return writeBinding(configId, &b) ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

uint32_t HttpDeleteServiceConfiguration(void *service, int configId, void *info, int32_t length, void *overlapped)
{
    char key[300];
    (void)service; (void)overlapped;
    if (configId == CONFIG_SSL && info != NULL && length >= (int32_t)sizeof(SSL_SET) && ((SSL_SET *)info)->KeyDesc.pIpPort != NULL &&
        sockaddrKey(((SSL_SET *)info)->KeyDesc.pIpPort, key, sizeof(key)))
        ;
    else if (configId == CONFIG_SNI && info != NULL && length >= (int32_t)sizeof(SNI_SET) && sniKey(&((SNI_SET *)info)->KeyDesc, key, sizeof(key)))
        ;
    else
        return ERROR_INVALID_PARAMETER;
    if (!removeBinding(configId, key))
        return ERROR_FILE_NOT_FOUND;
    refreshListenerFiles(keyPort(key));
    return ERROR_SUCCESS;
}

/* Fills output with the SET structure of b; the pointers in it point into the same buffer. */
static uint32_t returnBinding(int configId, const BINDING *b, void *output, int32_t outputLength, int32_t *returnLength)
{
    size_t head = configId == CONFIG_SSL ? sizeof(SSL_SET) : sizeof(SNI_SET);
    const char *colon = strrchr(b->key, ':');
    char host[300]; size_t hostLength = (size_t)(colon - b->key);
    size_t needed = head + 128 + 64 + (strlen(b->store) + 1) * 2 + (hostLength + 1) * 2;
    SSL_PARAM *param; uint8_t *cursor; int port = atoi(colon + 1);
    if (returnLength != NULL) *returnLength = (int32_t)needed;
    if (output == NULL || outputLength < (int32_t)needed)
        return ERROR_INSUFFICIENT_BUFFER;
    memset(output, 0, needed);
    cursor = (uint8_t *)output + head;
    memcpy(host, b->key, hostLength); host[hostLength] = 0;
    if (configId == CONFIG_SSL) {
        SSL_SET *set = output; uint8_t *sa = cursor;
        cursor += 128;
        set->KeyDesc.pIpPort = sa;
        sa[2] = (uint8_t)(port >> 8); sa[3] = (uint8_t)port;
        if (host[0] == '[') {
            host[hostLength - 1] = 0;
            sa[0] = WIN_AF_INET6;
            inet_pton(AF_INET6, host + 1, sa + 8);
        } else {
            sa[0] = WIN_AF_INET;
            inet_pton(AF_INET, host, sa + 4);
        }
        param = &set->ParamDesc;
    } else {
        SNI_SET *set = output;
        set->KeyDesc.IpPort.ss_family = WIN_AF_INET;
        set->KeyDesc.IpPort.pad1[0] = (uint8_t)(port >> 8); set->KeyDesc.IpPort.pad1[1] = (uint8_t)port;
        set->KeyDesc.Host = putWide(&cursor, host);
        param = &set->ParamDesc;
    }
    param->SslHashLength = b->hashLength;
    param->pSslHash = cursor;
    memcpy(cursor, b->hash, b->hashLength);
    cursor += 64;
    memcpy(&param->AppId, b->appId, 16);
    param->pSslCertStoreName = putWide(&cursor, b->store);
    param->DefaultCertCheckMode = b->checkMode;
    param->DefaultFlags = b->flags;
    return ERROR_SUCCESS;
}

uint32_t HttpQueryServiceConfiguration(void *service, int configId, void *input, int32_t inputLength,
    void *output, int32_t outputLength, int32_t *returnLength, void *overlapped)
{
    BINDING b; char key[300]; int32_t queryType; uint32_t token;
    (void)service; (void)overlapped;
    if (configId == CONFIG_SSL && input != NULL && inputLength >= (int32_t)sizeof(SSL_QUERY)) {
        queryType = ((SSL_QUERY *)input)->QueryDesc; token = ((SSL_QUERY *)input)->dwToken;
        if (queryType == QUERY_EXACT && (((SSL_QUERY *)input)->KeyDesc.pIpPort == NULL || !sockaddrKey(((SSL_QUERY *)input)->KeyDesc.pIpPort, key, sizeof(key))))
            return ERROR_INVALID_PARAMETER;
    } else if (configId == CONFIG_SNI && input != NULL && inputLength >= (int32_t)sizeof(SNI_QUERY)) {
        queryType = ((SNI_QUERY *)input)->QueryDesc; token = ((SNI_QUERY *)input)->dwToken;
        if (queryType == QUERY_EXACT && !sniKey(&((SNI_QUERY *)input)->KeyDesc, key, sizeof(key)))
            return ERROR_INVALID_PARAMETER;
    } else
        return ERROR_INVALID_PARAMETER;
    if (queryType == QUERY_EXACT) {
        if (!readBinding(configId, key, &b)) return ERROR_FILE_NOT_FOUND;
    } else if (queryType == QUERY_NEXT) {
        if (!nthBinding(configId, token, &b)) return ERROR_NO_MORE_ITEMS;
    } else
        return ERROR_INVALID_PARAMETER;
    return returnBinding(configId, &b, output, outputLength, returnLength);
}
