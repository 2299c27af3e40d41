/* Stand-in for Windows' kernel32.dll, for Linux only: just OutputDebugStringW, which the launcher's
 * diagnostic log (JET_DEBUG_LOG_DEBUG_STREAM) calls. Instead of the debugger's stream, it writes the
 * UTF-16 text, as UTF-8, as one line to standard error.
 * Build: gcc -shared -fPIC -Wl,-soname,kernel32.dll.so -o <dir>/kernel32.dll.so stubs/kernel32.c
 * Use:   LD_PRELOAD=<dir>/kernel32.dll.so dotnet|mono JetBrains.Launcher.Msil.exe ... */
#include <stdint.h>
#include <stdio.h>

void OutputDebugStringW(const uint16_t *text)
{
  flockfile(stderr);
  for (const uint16_t *p = text; p && *p; p++)
  {
    uint32_t c = *p;
    if (c >= 0xD800 && c < 0xDC00 && p[1] >= 0xDC00 && p[1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (*++p - 0xDC00);

    if (c < 0x80)
      putc_unlocked(c, stderr);
    else if (c < 0x800)
    {
      putc_unlocked(0xC0 | c >> 6, stderr);
      putc_unlocked(0x80 | (c & 0x3F), stderr);
    }
    else if (c < 0x10000)
    {
      putc_unlocked(0xE0 | c >> 12, stderr);
      putc_unlocked(0x80 | (c >> 6 & 0x3F), stderr);
      putc_unlocked(0x80 | (c & 0x3F), stderr);
    }
    else
    {
      putc_unlocked(0xF0 | c >> 18, stderr);
      putc_unlocked(0x80 | (c >> 12 & 0x3F), stderr);
      putc_unlocked(0x80 | (c >> 6 & 0x3F), stderr);
      putc_unlocked(0x80 | (c & 0x3F), stderr);
    }
  }
  putc_unlocked('\n', stderr);
  fflush(stderr);
  funlockfile(stderr);
}
