/* Stand-in for the few Windows API calls TalvoVex makes (user32, kernel32, wintrust), which do not
   exist under Mono on Linux. Mono maps them here through the dllmap in App.config (TalvoVex.exe.config). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* user32: nothing to do on this desktop, answered as Windows would. */
int SetProcessDPIAware(void) { return 1; }
intptr_t SendMessageW(intptr_t window, int message, intptr_t parameter, const uint16_t *text) { return 0; }

/* UTF-16 (as Mono marshals CharSet.Unicode) to a new UTF-8 string. */
static char *utf8(const uint16_t *text) {
    size_t n = 0; while (text[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00); }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0; return out;
}

/* kernel32: rename() replaces the target in one step, as MOVEFILE_REPLACE_EXISTING does. */
int MoveFileExW(const uint16_t *existing, const uint16_t *destination, int flags) {
    char *from = utf8(existing), *to = utf8(destination);
    int ok = rename(from, to) == 0, error = errno;
    free(from); free(to); errno = error;
    return ok;
}

/* wintrust: this build carries no Authenticode signature, so every file answers TRUST_E_NOSIGNATURE. */
int WinVerifyTrust(intptr_t window, void *action, void *data) { return (int)0x800B0100; }
