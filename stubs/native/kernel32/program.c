/* Stand-in for the kernel32 function that 002's Program.Main calls (RaiseException).
 * An exception raised with no handler ends the process on Windows, with the exception code as
 * its exit code; this does the same. */
#include <unistd.h>

void RaiseException(unsigned int code, unsigned int flags, unsigned int nargs, const void *args)
{
    (void)flags; (void)nargs; (void)args;
    _exit((int)code);
}
