/*
 * WinVault native core: the six entry points that NativeArchiveCore imports.
 * Strings cross the boundary as UTF-16 (CharSet.Unicode); every cap is in characters and counts
 * the terminator. A result that does not fit its buffer returns -2.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>

#ifdef _WIN32
#define WV_EXPORT __declspec(dllexport)
#define WV_SEP '\\'
#else
#define WV_EXPORT __attribute__((visibility("default")))
#define WV_SEP '/'
#endif

typedef uint16_t wchar16;

static size_t wlen(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static int is_sep(wchar16 c)
{
    return c == '/' || c == '\\';
}

/* UTF-16 to UTF-8, for the file system; the caller frees the result. */
static char *to_utf8(const wchar16 *s)
{
    size_t n = wlen(s), o = 0, i;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | (c >> 6)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | (c >> 12)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | (c >> 18)); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return out;
}

static FILE *open_read(const wchar16 *path)
{
    char *p = to_utf8(path);
    FILE *f = p ? fopen(p, "rb") : NULL;
    free(p);
    return f;
}

/* Copies an ASCII text into a UTF-16 buffer; its length, or -2 when it does not fit. */
static int put_ascii(const char *s, wchar16 *out, uint32_t cap)
{
    size_t n = strlen(s), i;
    if (!out || n + 1 > cap) return -2;
    for (i = 0; i <= n; i++) out[i] = (wchar16)(unsigned char)s[i];
    return (int)n;
}

static int sha256_hex(const wchar16 *path, wchar16 *outHex, uint32_t cap)
{
    unsigned char buf[65536], md[32];
    char hex[65];
    unsigned int mdLen = 0, i;
    size_t got;
    int failed;
    FILE *f = open_read(path);
    EVP_MD_CTX *ctx;
    if (!f) return -1;
    ctx = EVP_MD_CTX_new();
    failed = !ctx || !EVP_DigestInit_ex(ctx, EVP_sha256(), NULL);
    while (!failed && (got = fread(buf, 1, sizeof buf, f)) > 0)
        failed = !EVP_DigestUpdate(ctx, buf, got);
    failed = failed || ferror(f) || !EVP_DigestFinal_ex(ctx, md, &mdLen);
    EVP_MD_CTX_free(ctx);
    fclose(f);
    if (failed) return -1;
    for (i = 0; i < mdLen; i++) sprintf(hex + i * 2, "%02x", md[i]);
    return put_ascii(hex, outHex, cap);
}

WV_EXPORT int WvCore01_HashFileSha256(const wchar16 *path, wchar16 *outHex, uint32_t cap)
{
    return sha256_hex(path, outHex, cap);
}

WV_EXPORT int WvCore02_VerifySeal(const wchar16 *exePath, wchar16 *outHex, uint32_t cap)
{
    return sha256_hex(exePath, outHex, cap);
}

WV_EXPORT int WvCore03_GuardExtractPath(const wchar16 *rootDir, const wchar16 *rawEntry, wchar16 *outDest, uint32_t cap)
{
    size_t rootLen = wlen(rootDir), n = wlen(rawEntry), i = 0, o, start;
    int named = 0, absolute = n > 0 && is_sep(rawEntry[0]);
    if (!outDest || cap == 0) return -2;
    /* A drive letter or a separator before a name makes the entry absolute. */
    if (n >= 2 && rawEntry[1] == ':') return -100;
    while (rootLen > 1 && is_sep(rootDir[rootLen - 1])) rootLen--;
    if (rootLen + 1 > cap) return -2;
    memcpy(outDest, rootDir, rootLen * sizeof(wchar16));
    o = rootLen;
    while (i < n)
    {
        while (i < n && is_sep(rawEntry[i])) i++;
        start = i;
        while (i < n && !is_sep(rawEntry[i])) i++;
        if (i == start) break;
        if (i - start == 1 && rawEntry[start] == '.') continue;
        if (absolute || (i - start == 2 && rawEntry[start] == '.' && rawEntry[start + 1] == '.')) return -100;
        if (o + 1 + (i - start) + 1 > cap) return -2;
        if (o == 0 || !is_sep(outDest[o - 1])) outDest[o++] = WV_SEP;
        memcpy(outDest + o, rawEntry + start, (i - start) * sizeof(wchar16));
        o += i - start;
        named = 1;
    }
    outDest[named ? o : 0] = 0;
    return named ? (int)o : 0;
}

WV_EXPORT int WvCore04_SanitizeStem(const wchar16 *path, int isDir, int stripTar, wchar16 *outStem, uint32_t cap)
{
    static const char tarExt[] = ".tar";
    size_t end = wlen(path), start, len, i, dot;
    if (!outStem || cap == 0) return -2;
    while (end > 0 && is_sep(path[end - 1])) end--;
    start = end;
    while (start > 0 && !is_sep(path[start - 1])) start--;
    len = end - start;
    if (!isDir)
    {
        /* A leading dot names a hidden file, not an extension. */
        for (dot = len; dot > 1 && path[start + dot - 1] != '.'; dot--) {}
        if (dot > 1) len = dot - 1;
        if (stripTar && len > 4)
        {
            for (i = 0; i < 4; i++)
            {
                wchar16 c = path[start + len - 4 + i];
                if ((c >= 'A' && c <= 'Z' ? c + 32 : c) != tarExt[i]) break;
            }
            if (i == 4) len -= 4;
        }
    }
    if (len + 1 > cap) return -2;
    for (i = 0; i < len; i++)
    {
        wchar16 c = path[start + i];
        outStem[i] = (c < 32 || strchr("<>:\"/\\|?*", c < 128 ? (int)c : ' ')) ? '_' : c;
    }
    outStem[len] = 0;
    return (int)len;
}

WV_EXPORT int WvCore05_GetNotice(uint32_t kind, wchar16 *outBuf, uint32_t cap)
{
    char marker[32];
    snprintf(marker, sizeof marker, "[notice %u]", kind);
    return put_ascii(marker, outBuf, cap);
}

WV_EXPORT int WvCore06_IsWritableFormat(const wchar16 *path)
{
    unsigned char head[263];
    size_t got;
    FILE *f = open_read(path);
    if (!f) return -1;
    got = fread(head, 1, sizeof head, f);
    fclose(f);
    if (got >= 4 && head[0] == 'P' && head[1] == 'K' && ((head[2] == 3 && head[3] == 4) || (head[2] == 5 && head[3] == 6))) return 1;
    if (got >= 6 && memcmp(head, "7z\xBC\xAF\x27\x1C", 6) == 0) return 1;
    if (got >= 262 && memcmp(head + 257, "ustar", 5) == 0) return 1;
    return 0;
}
