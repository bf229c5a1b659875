/* Stand-in for the kernel32 entry points the plug-in imports, for Mono on Linux (mapped by
 * DrareDor.dll.config). LoadLibrary takes a Windows path: backslashes become slashes and a drive
 * letter is dropped; a bare file name is looked for beside this library first, as Windows looks
 * in the program's folder. Failure leaves errno for Marshal.GetLastWin32Error. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *fileName)
{
    char path[PATH_MAX];
    const char *src = fileName;
    if (src == NULL || strlen(src) >= sizeof(path)) {
        errno = ENOENT;
        return NULL;
    }
    if (src[0] != '\0' && src[1] == ':')
        src += 2;
    size_t i;
    for (i = 0; src[i] != '\0'; i++)
        path[i] = src[i] == '\\' ? '/' : src[i];
    path[i] = '\0';

    if (strchr(path, '/') == NULL) {
        Dl_info self;
        char here[PATH_MAX], beside[PATH_MAX];
        if (dladdr((void *)LoadLibrary, &self) && self.dli_fname != NULL) {
            snprintf(here, sizeof(here), "%s", self.dli_fname);
            snprintf(beside, sizeof(beside), "%s/%s", dirname(here), path);
            void *handle = dlopen(beside, RTLD_NOW | RTLD_GLOBAL);
            if (handle != NULL)
                return handle;
        }
    }
    void *handle = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    if (handle == NULL)
        errno = ENOENT;
    return handle;
}

void RtlFillMemory(void *destination, unsigned int length, unsigned char fill)
{
    memset(destination, fill, length);
}
