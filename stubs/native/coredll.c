/*
 * Stand-in for the device's coredll.dll: only the window calls that EvnoVan's jobs make.
 * A window is found by the handle written as text in ${TMPDIR:-/tmp}/coredll-windows/<class or title>
 * (the updater service stand-in writes its own there); the foreground window is the last one set.
 */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

static intptr_t foreground = 0;

intptr_t FindWindow(const char *className, const char *windowName)
{
    const char *name = className != NULL ? className : windowName;
    const char *tmp = getenv("TMPDIR");
    char path[4096];
    long long handle = 0;
    FILE *f;
    if (name == NULL)
        return 0;
    snprintf(path, sizeof path, "%s/coredll-windows/%s", tmp != NULL && *tmp ? tmp : "/tmp", name);
    f = fopen(path, "r");
    if (f == NULL)
        return 0;
    if (fscanf(f, "%lld", &handle) != 1)
        handle = 0;
    fclose(f);
    return (intptr_t)handle;
}

int SetForegroundWindow(intptr_t hWnd)
{
    foreground = hWnd;
    return 1;
}

intptr_t GetForegroundWindow(void)
{
    return foreground;
}

int ShowWindow(intptr_t hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 1;
}
