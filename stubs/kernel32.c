/*
 * Stand-in for the Windows libraries kernel32.dll and ntdll.dll that src/System.cs imports,
 * built as kernel32.dll.so and ntdll.dll.so. memcpy is the C library's own, found through this
 * library's link to it.
 */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>

void OutputDebugString(const char *message)
{
	fprintf(stderr, "%s\n", message);
}

void *LoadLibraryW(const uint16_t *path)
{
	char utf8[4096];
	char *in = (char *)path, *out = utf8;
	size_t in_left = 0, out_left = sizeof utf8 - 1;
	while (path[in_left / 2])
		in_left += 2;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	size_t done = iconv(cd, &in, &in_left, &out, &out_left);
	iconv_close(cd);
	if (done == (size_t)-1)
		return NULL;
	*out = 0;
	return dlopen(utf8, RTLD_NOW);
}

int FreeLibrary(void *module)
{
	return dlclose(module) == 0;
}

/* Linux has no export ordinals: the module stand-in names ordinal N "ordinal_N". */
void *GetProcAddress(void *module, int ordinal)
{
	char name[32];
	snprintf(name, sizeof name, "ordinal_%d", ordinal);
	return dlsym(module, name);
}
