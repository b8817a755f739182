/* Stand-in for the Windows calls that Gzip.cs makes: user32.dll MessageBox and CallWindowProc,
   kernel32.dll LoadLibraryA, GetProcAddress and FreeLibrary (Windows is the host, not to be had
   here). Handles are small numbers into this file's table: Gzip.cs keeps them in 32-bit ints. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>

static void *handles[256];
static int count;

static int keep(void *pointer)
{
	if (!pointer || count == 256)
		return 0;
	handles[count++] = pointer;
	return count;
}

static void *lookup(int handle)
{
	return handle > 0 && handle <= count ? handles[handle - 1] : NULL;
}

/* Loads the file from the folder this stand-in was loaded from, as Windows looks in the
   program's folder first. */
int LoadLibraryA(const char *name)
{
	Dl_info info;
	char self[4096], path[4096];
	dladdr((void *)LoadLibraryA, &info);
	snprintf(self, sizeof self, "%s", info.dli_fname);
	snprintf(path, sizeof path, "%s/%s", dirname(self), name);
	return keep(dlopen(path, RTLD_NOW));
}

int GetProcAddress(int module, const char *name)
{
	void *library = lookup(module);
	return library ? keep(dlsym(library, name)) : 0;
}

int FreeLibrary(int module)
{
	void *library = lookup(module);
	if (!library || dlclose(library))
		return 0;
	handles[module - 1] = NULL;
	return 1;
}

int CallWindowProc(int proc, void *hwnd, void *msg, void *wparam, void *lparam)
{
	int (*function)(void *, void *, void *, void *) = (int (*)(void *, void *, void *, void *))lookup(proc);
	return function ? function(hwnd, msg, wparam, lparam) : 0;
}

int MessageBox(int hwnd, const char *text, const char *caption, int type)
{
	printf("%s %s\n", caption, text);
	fflush(stdout);
	return 1;
}
