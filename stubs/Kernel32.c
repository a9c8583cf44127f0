/* Stand-in for Windows' Kernel32.dll, for ifxnmpcfg under Mono: SetEnvironmentVariable alone.
   The tool's project builds it into libKernel32.so beside ifxnmpcfg.exe, and the tool's app
   config maps kernel32.dll to it. A null value removes the variable, as on Windows; the result
   is non-zero on success. */
#include <stdlib.h>

int SetEnvironmentVariable(const char *name, const char *value)
{
	return (value ? setenv(name, value, 1) : unsetenv(name)) == 0;
}
