/*
 * Stand-in for Windows' user32 MessageBoxW, which the uninstall stub calls through
 * DllImport("user32.dll"). Mono finds it as libuser32.so on LD_LIBRARY_PATH.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 * It writes "[caption] text" to stderr as UTF-8 and returns 1 (IDOK), as if the user
 * had pressed OK.
 */
#include <stdint.h>
#include <stdio.h>

static void write_utf16(const uint16_t *text)
{
    if (text == NULL)
        return;
    while (*text != 0) {
        uint32_t c = *text++;
        if (c >= 0xD800 && c <= 0xDBFF && *text >= 0xDC00 && *text <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*text++ - 0xDC00);
        if (c < 0x80) {
            fputc((int)c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | (c >> 18), stderr);
            fputc(0x80 | ((c >> 12) & 0x3F), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)owner;
    (void)type;
    fputc('[', stderr);
    write_utf16(caption);
    fputs("] ", stderr);
    write_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
