/* Stand-in for Windows' wintrust.dll, built as libwintrust.so beside the program, where Mono finds
 * it for DllImport("wintrust.dll"). There are no Authenticode signatures to check here, so
 * WinVerifyTrust trusts a file when it exists and is a PE image (starts with "MZ"), and answers a
 * trust failure code otherwise. The structures have Windows' layout. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>

#define WTD_CHOICE_FILE 1
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int32_t)0x800B0003)
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    uint16_t *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
} WINTRUST_DATA;

/* Writes the UTF-16 path as UTF-8. */
static void to_utf8(const uint16_t *path, char *out, size_t size)
{
    size_t length = 0, out_left = size - 1;
    char *in = (char *)path;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");

    while (path[length])
        length++;
    length *= 2;
    iconv(cd, &in, &length, &out, &out_left);
    iconv_close(cd);
    *out = 0;
}

int32_t WinVerifyTrust(void *hwnd, const void *pgActionID, WINTRUST_DATA *data)
{
    char path[4096], magic[2];
    FILE *file;
    size_t read;

    (void)hwnd;
    (void)pgActionID;
    if (data->dwUnionChoice != WTD_CHOICE_FILE || !data->pFile || !data->pFile->pcwszFilePath)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    to_utf8(data->pFile->pcwszFilePath, path, sizeof path);
    file = fopen(path, "rb");
    if (!file)
        return TRUST_E_NOSIGNATURE;
    read = fread(magic, 1, 2, file);
    fclose(file);
    return read == 2 && magic[0] == 'M' && magic[1] == 'Z' ? 0 : TRUST_E_SUBJECT_FORM_UNKNOWN;
}
