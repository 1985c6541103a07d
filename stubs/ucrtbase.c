/* Stand-in for the Windows C runtime (ucrtbase.dll) on Linux. It defines only the MSVC-only
   function that the library calls; the standard C functions that the library imports from
   ucrtbase resolve to glibc, on which this stand-in depends. */
#include <errno.h>
#include <string.h>

int strcpy_s(char *dest, unsigned int size, const char *src)
{
    size_t len;
    if (dest == NULL || size == 0)
        return EINVAL;
    if (src == NULL) {
        dest[0] = 0;
        return EINVAL;
    }
    len = strlen(src);
    if (len >= size) {
        dest[0] = 0;
        return ERANGE;
    }
    memcpy(dest, src, len + 1);
    return 0;
}
