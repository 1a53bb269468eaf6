/* Stand-in for Windows' shell32.dll under Mono, loaded as libshell32.so: SHFileOperationW with
   FO_DELETE moves each path into the stand-in Recycle Bin, $XDG_DATA_HOME/RecycleBin (default
   ~/.local/share/RecycleBin), made when missing; a name already there gets a number. */
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
typedef unsigned short wchar16;
typedef struct { void *hwnd; unsigned wFunc; const wchar16 *pFrom, *pTo; unsigned short fFlags; int fAnyOperationsAborted; void *hNameMappings; const wchar16 *lpszProgressTitle; } SHFILEOPSTRUCTW;
int SHFileOperationW(SHFILEOPSTRUCTW *op) {
  char bin[4096], path[16384], target[20480], *in, *out; const char *data = getenv("XDG_DATA_HOME"); size_t n, left, size;
  if (op->wFunc != 3) return ENOSYS;
  if (data && *data) snprintf(bin, sizeof bin, "%s/RecycleBin", data); else snprintf(bin, sizeof bin, "%s/.local/share/RecycleBin", getenv("HOME"));
  for (char *p = bin + 1; ; p++) if (*p == '/' || !*p) { char c = *p; *p = 0; if (mkdir(bin, 0700) && errno != EEXIST) return errno; if (!(*p = c)) break; }
  iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
  for (const wchar16 *from = op->pFrom; *from; from += n + 1) {
    for (n = 0; from[n]; n++);
    in = (char *)from; size = n * 2; out = path; left = sizeof path - 1; iconv(utf8, &in, &size, &out, &left); *out = 0;
    const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path; struct stat st;
    snprintf(target, sizeof target, "%s/%s", bin, name);
    for (int i = 2; !lstat(target, &st); i++) snprintf(target, sizeof target, "%s/%s.%d", bin, name, i);
    if (rename(path, target)) { int e = errno; iconv_close(utf8); return e; }
  }
  iconv_close(utf8); op->fAnyOperationsAborted = 0; return 0;
}
