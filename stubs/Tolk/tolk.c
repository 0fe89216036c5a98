/* Stand-in for the Tolk screen-reader bridge (Tolk.dll): the exports NativeTolk calls, cdecl, UTF-16 strings,
   1-byte bools. Tolk_Output writes each text as one line "<interrupt 0|1>\t<text>" in UTF-8 to the file named by
   SOLTAZA_TOLK_OUTPUT (appended), else to standard output. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>
#include <stdbool.h>

typedef uint16_t wchar16;

static bool loaded;
static const wchar16 reader_name[] = { 'S', 't', 'a', 'n', 'd', '-', 'i', 'n', 0 };

void Tolk_Load(void) { loaded = true; }
void Tolk_Unload(void) { loaded = false; }
const wchar16 *Tolk_DetectScreenReader(void) { return loaded ? reader_name : NULL; }
bool Tolk_HasSpeech(void) { return loaded; }

static void put_utf8(FILE *f, uint32_t c) {
    if (c < 0x80) fputc((int)c, f);
    else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 0x3F), f); }
    else if (c < 0x10000) { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    else { fputc(0xF0 | (c >> 18), f); fputc(0x80 | ((c >> 12) & 0x3F), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
}

bool Tolk_Output(const wchar16 *text, bool interrupt) {
    if (!loaded || text == NULL) return false;
    const char *path = getenv("SOLTAZA_TOLK_OUTPUT");
    FILE *f = path && *path ? fopen(path, "ab") : stdout;
    if (f == NULL) return false;
    fprintf(f, "%d\t", interrupt ? 1 : 0);
    for (const wchar16 *p = text; *p; ++p) {
        uint32_t c = *p;
        if (c >= 0xD800 && c < 0xDC00 && p[1] >= 0xDC00 && p[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (p[1] - 0xDC00); ++p; }
        /* A line break inside a text would split the line: it is written as a space. */
        put_utf8(f, c == '\n' || c == '\r' ? ' ' : c);
    }
    fputc('\n', f);
    if (f == stdout) fflush(f); else fclose(f);
    return true;
}
