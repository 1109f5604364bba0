/* Stand-in for NVDA's nvdaControllerClient.dll, so List Desk runs under Mono on Linux. A plain
 * stub, not the real thing: speech goes to standard error as "said: <text>" instead of to a
 * screen reader. */
#include <stdint.h>
#include <stdio.h>
#include <uchar.h>

int nvdaController_speakText(const char16_t *text) {
    fputs("said: ", stderr);
    for (size_t i = 0; text && text[i]; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD; /* lone surrogate */
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    fputc('\n', stderr);
    fflush(stderr);
    return 0;
}

int nvdaController_cancelSpeech(void) { return 0; }
