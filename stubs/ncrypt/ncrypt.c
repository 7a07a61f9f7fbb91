/*
 * Stand-in for Windows' ncrypt.dll (DPAPI-NG), for the test domain only. It is NOT DPAPI-NG:
 * NCryptUnprotectSecret reverses what stubs/ad/testdomain.sh "protects" for the seeded
 * msLAPS-EncryptedPassword: the blob is "NCSI" followed by the secret XORed with the bytes of a
 * key file (secret.key beside this source; the path is set by the Makefile, NCRYPT_KEY_FILE).
 * Only the function the code calls is exported. The output buffer comes from malloc (or from
 * pMemPara->pfnAlloc when given), so Marshal.FreeHGlobal releases it under Mono.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int SECURITY_STATUS;
#define ERROR_SUCCESS         0
#define NTE_BAD_KEY           ((SECURITY_STATUS)0x80090003)
#define NTE_BAD_DATA          ((SECURITY_STATUS)0x80090005)
#define NTE_NO_MEMORY         ((SECURITY_STATUS)0x8009000E)
#define NTE_INVALID_PARAMETER ((SECURITY_STATUS)0x80090027)

typedef struct {
    unsigned int cbSize;
    void *(*pfnAlloc)(size_t cbSize);
    void (*pfnFree)(void *pv);
} NCRYPT_ALLOC_PARA;

SECURITY_STATUS NCryptUnprotectSecret(void **phDescriptor, unsigned int dwFlags,
    const unsigned char *pbProtectedBlob, unsigned int cbProtectedBlob,
    const NCRYPT_ALLOC_PARA *pMemPara, void *hWnd, unsigned char **ppbData, unsigned int *pcbData)
{
    unsigned char key[4096];
    size_t keyLength, length, i;
    FILE *f;

    (void)dwFlags;
    (void)hWnd;
    if (phDescriptor != NULL)
        *phDescriptor = NULL;
    if (pbProtectedBlob == NULL || ppbData == NULL || pcbData == NULL)
        return NTE_INVALID_PARAMETER;
    if (cbProtectedBlob < 4 || memcmp(pbProtectedBlob, "NCSI", 4) != 0)
        return NTE_BAD_DATA;

    if ((f = fopen(NCRYPT_KEY_FILE, "rb")) == NULL)
        return NTE_BAD_KEY;
    keyLength = fread(key, 1, sizeof(key), f);
    fclose(f);
    if (keyLength == 0)
        return NTE_BAD_KEY;

    length = cbProtectedBlob - 4;
    *ppbData = pMemPara != NULL && pMemPara->pfnAlloc != NULL ? pMemPara->pfnAlloc(length + 1) : malloc(length + 1);
    if (*ppbData == NULL)
        return NTE_NO_MEMORY;
    for (i = 0; i < length; i++)
        (*ppbData)[i] = pbProtectedBlob[4 + i] ^ key[i % keyLength];
    *pcbData = (unsigned int)length;
    return ERROR_SUCCESS;
}
