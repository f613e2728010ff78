/* Stand-in for kernel32.dll: the memory and error functions 003 calls (RtlZeroMemory,
 * GetLastError, LocalFree). The last Win32 error of the stand-ins is errno. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>

void RtlZeroMemory(void *p, size_t n) { if (p) memset(p, 0, n); }
int GetLastError(void) { return errno; }
void *LocalFree(void *p) { free(p); return NULL; }
