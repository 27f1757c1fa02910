/* Stand-in for the two kernel32.dll calls of cudacheck.cuda_found under Mono on Linux:
   LoadLibraryEx on dlopen, FreeLibrary on dlclose. Preloaded with LD_PRELOAD. */
#include <dlfcn.h>

void *LoadLibraryEx(const char *file, void *reserved, unsigned int flags)
{
    return dlopen(file, RTLD_LAZY);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
