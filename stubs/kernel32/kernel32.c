/* Stand-in for Windows kernel32's CreateHardLink, built as kernel32.dll.so on systems other than
 * Windows so that InstallEngine.LinkOrCopy's [DllImport("kernel32.dll")] makes a real hard link.
 * The paths arrive as UTF-16, as the DllImport (CharSet.Unicode) passes them; the result is a
 * Win32 BOOL and a failure leaves errno for SetLastError. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

int CreateHardLink(const uint16_t *lpFileName, const uint16_t *lpExistingFileName, void *lpSecurityAttributes)
{
    (void)lpSecurityAttributes;
    char *dst = utf8(lpFileName), *src = utf8(lpExistingFileName);
    int ok = dst && src && link(src, dst) == 0;
    int err = ok ? 0 : (dst && src ? errno : ENOMEM);
    free(dst);
    free(src);
    errno = err;
    return ok;
}
