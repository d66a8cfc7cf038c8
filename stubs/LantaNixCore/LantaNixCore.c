/*
 * Stand-in for the native LantaNixCore.dll, built as libLantaNixCore.so.
 * The real library submits a PDF to the WebCRD print server. In place of that submission this
 * one files the document in the folder named by LANTANIX_WEBCRD_DIR: <id>.pdf holds its bytes,
 * <id>.txt the document name, copies, printer name and job id, one a line. The new random id
 * (UUID form) is written into the caller's buffer; where the document can't be read or filed,
 * the buffer is left empty.
 * Strings arrive as 16-bit UTF-16 units, as Mono marshals LPWStr.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef uint16_t wchar16;

/* UTF-16 to UTF-8; the caller frees the result. */
static char *toUtf8(const wchar16 *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800)
        {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
        else
        {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

static char *readFile(const char *path, long *size)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    char *data = NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*size = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0)
    {
        data = malloc(*size + 1);
        if (fread(data, 1, *size, f) != (size_t)*size)
        {
            free(data);
            data = NULL;
        }
    }
    fclose(f);
    return data;
}

/* A version 4 (random) UUID from /dev/urandom, 36 characters. */
static int newUuid(char id[37])
{
    unsigned char b[16];
    FILE *f = fopen("/dev/urandom", "rb");
    if (!f)
        return 0;
    size_t got = fread(b, 1, sizeof b, f);
    fclose(f);
    if (got != sizeof b)
        return 0;
    b[6] = (b[6] & 0x0F) | 0x40;
    b[8] = (b[8] & 0x3F) | 0x80;
    snprintf(id, 37, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7],
             b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    return 1;
}

static int fileDocument(const char *dir, const char *id, const char *data, long size,
                        const wchar16 *docFileName, const wchar16 *numberOfCopies,
                        const wchar16 *printerName, const wchar16 *jobID)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s.pdf", dir, id);
    FILE *pdf = fopen(path, "wb");
    if (!pdf)
        return 0;
    int ok = fwrite(data, 1, size, pdf) == (size_t)size;
    ok = fclose(pdf) == 0 && ok;

    snprintf(path, sizeof path, "%s/%s.txt", dir, id);
    FILE *ticket = ok ? fopen(path, "w") : NULL;
    if (!ticket)
        return 0;
    const wchar16 *lines[] = { docFileName, numberOfCopies, printerName, jobID };
    for (int i = 0; i < 4; i++)
    {
        char *line = toUtf8(lines[i]);
        fprintf(ticket, "%s\n", line);
        free(line);
    }
    return fclose(ticket) == 0;
}

void sendPDFDocumentToWebCRD(const wchar16 *pdfFilePath, const wchar16 *docFileName,
                             const wchar16 *numberOfCopies, const wchar16 *printerName,
                             const wchar16 *jobID, wchar16 *uuid)
{
    uuid[0] = 0;
    const char *dir = getenv("LANTANIX_WEBCRD_DIR");
    char *path = toUtf8(pdfFilePath);
    long size = 0;
    char *data = readFile(path, &size);
    free(path);
    char id[37];
    if (data && dir && newUuid(id)
        && fileDocument(dir, id, data, size, docFileName, numberOfCopies, printerName, jobID))
    {
        for (int i = 0; i < 37; i++)
            uuid[i] = (unsigned char)id[i];
    }
    free(data);
}
