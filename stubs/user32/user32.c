/* Stand-in for Windows' user32 MessageBox (Unicode, MessageBoxW-style) for the
 * launcher on Linux. Strings are wide strings of 16-bit UTF-16 code units, as
 * .NET marshals CharSet.Unicode strings on Linux. The caption and the text are
 * written to stderr as UTF-8; returns 1 (IDOK). Built as libuser32.dll.so so
 * that DllImport("user32.dll") finds it beside the launcher. */
#include <stdint.h>
#include <stdio.h>

static void put_utf8(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD; /* lone surrogate */
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

__attribute__((visibility("default")))
int MessageBox(void *hWnd, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)hWnd; (void)type;
    put_utf8(caption);
    fputs("\n", stderr);
    put_utf8(text);
    fputs("\n", stderr);
    fflush(stderr);
    return 1; /* IDOK */
}
