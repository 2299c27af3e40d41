/* Stand-in for Windows' kernel32.dll, for Linux only: just OutputDebugStringW, which the launcher's
 * diagnostic log (JET_DEBUG_LOG_DEBUG_STREAM) calls. Instead of the debugger's stream, it writes the
 * UTF-16 text, as UTF-8, as one line to standard error.
 * Build: gcc -shared -fPIC -Wl,-soname,kernel32.dll.so -o <dir>/kernel32.dll.so stubs/kernel32.c
 * Use:   LD_PRELOAD=<dir>/kernel32.dll.so dotnet|mono JetBrains.Launcher.Msil.exe ... */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

void OutputDebugStringW(const uint16_t *text)
{
  size_t length = 0;
  while (text && text[length])
    length++;

  // UTF-8 takes at most 3 bytes for each UTF-16 unit.
  size_t inLeft = length * sizeof *text, outLeft = length * 3;
  char *in = (char *)text, *utf8 = malloc(outLeft + 1), *out = utf8;
  iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
  iconv(converter, &in, &inLeft, &out, &outLeft);
  iconv_close(converter);

  fprintf(stderr, "%.*s\n", (int)(out - utf8), utf8);
  free(utf8);
}
