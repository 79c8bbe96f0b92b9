/*
 * Stand-in for kernel32.dll off Windows: only LoadLibraryA and FreeLibrary, which the driver layer
 * uses to hold patcher.dll loaded. The named library is loaded from the stand-in's own folder.
 * CreateFile, ReadFile, WriteFile and DeviceIoControl have no stand-in: UsbDevice's I/O runs on
 * Windows only.
 */
#include <dlfcn.h>
#include "machine.h"

void *LoadLibraryA(const char *lpLibFileName)
{
    char path[4096];

    if (lpLibFileName == NULL)
        return NULL;
    stub_path(lpLibFileName, path, sizeof path);
    return dlopen(path, RTLD_NOW);
}

int FreeLibrary(void *hLibModule)
{
    return hLibModule != NULL && dlclose(hLibModule) == 0;
}
