/*
 * Stand-in for Windows' ntdsapi.dll: only DsGetRdnW, the one function zentenix.activedirectory's
 * DomainHelper.SplitDistinguishedName calls. It reads the first relative distinguished name of a
 * UTF-16 DN ("OU=Finance,OU=Workstations,DC=test,DC=lan"): leading blanks are skipped, the key
 * runs to '=', the value to the first unescaped ',' or ';' (a '\' escapes the next character, a
 * quoted value may hold separators); blanks around key and value are left out. On return *ppDN
 * points at the separator after the RDN (or the end) and *pcDN holds the characters left, as on
 * Windows. Key and value point into the caller's buffer; nothing is allocated.
 */
#include <stdint.h>

#define ERROR_SUCCESS              0
#define ERROR_INVALID_PARAMETER    87
#define ERROR_DS_NAME_UNPARSEABLE  8350

typedef uint16_t WCHAR;

static int is_blank(WCHAR c) { return c == ' ' || c == '\t'; }

int DsGetRdnW(const WCHAR **ppDN, uint32_t *pcDN, const WCHAR **ppKey, uint32_t *pcKey,
              const WCHAR **ppVal, uint32_t *pcVal)
{
    if (!ppDN || !*ppDN || !pcDN || !ppKey || !pcKey || !ppVal || !pcVal)
        return ERROR_INVALID_PARAMETER;

    const WCHAR *p = *ppDN, *end = *ppDN + *pcDN;
    *ppKey = *ppVal = 0;
    *pcKey = *pcVal = 0;

    while (p < end && is_blank(*p)) p++;
    if (p == end) { *ppDN = p; *pcDN = 0; return ERROR_SUCCESS; }

    const WCHAR *key = p;
    while (p < end && *p != '=' && *p != ',' && *p != ';') p++;
    if (p == end || *p != '=') return ERROR_DS_NAME_UNPARSEABLE;
    const WCHAR *keyEnd = p;
    while (keyEnd > key && is_blank(keyEnd[-1])) keyEnd--;
    if (keyEnd == key) return ERROR_DS_NAME_UNPARSEABLE;
    p++;

    while (p < end && is_blank(*p)) p++;
    const WCHAR *val = p;
    int quoted = 0;
    while (p < end) {
        if (*p == '\\' && p + 1 < end) { p += 2; continue; }
        if (*p == '"') quoted = !quoted;
        else if (!quoted && (*p == ',' || *p == ';')) break;
        p++;
    }
    if (quoted) return ERROR_DS_NAME_UNPARSEABLE;
    const WCHAR *valEnd = p;
    while (valEnd > val && is_blank(valEnd[-1]) && !(valEnd - 1 > val && valEnd[-2] == '\\')) valEnd--;

    *ppKey = key;  *pcKey = (uint32_t)(keyEnd - key);
    *ppVal = val;  *pcVal = (uint32_t)(valEnd - val);
    *ppDN = p;     *pcDN = (uint32_t)(end - p);
    return ERROR_SUCCESS;
}
