/* Stand-in for kernel32, a Windows-only library: the three calls that AesSeedKey makes through
   DllImport ("kernel32"), built as libkernel32.so next to the program and done with dlopen,
   dlsym and dlclose. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* The path comes as UTF-16 (CharSet.Unicode); dlopen takes UTF-8. */
void *LoadLibrary(const uint16_t *path)
{
    size_t length = 0;
    while (path[length])
        length++;
    unsigned char *utf8 = malloc(length * 3 + 1), *out = utf8;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) {
            *out++ = c;
        } else if (c < 0x800) {
            *out++ = 0xC0 | c >> 6;
            *out++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *out++ = 0xE0 | c >> 12;
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        } else {
            *out++ = 0xF0 | c >> 18;
            *out++ = 0x80 | (c >> 12 & 0x3F);
            *out++ = 0x80 | (c >> 6 & 0x3F);
            *out++ = 0x80 | (c & 0x3F);
        }
    }
    *out = 0;
    void *handle = dlopen((const char *)utf8, RTLD_NOW);
    free(utf8);
    return handle;
}

void *GetProcAddress(void *module, const char *procName)
{
    return dlsym(module, procName);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
