/* Stand-in for the pendant's native AdaptBase.dll, built as libAdaptBase.so. The strings are real;
   the two window calls stand in for the device's window manager and only report the restacking. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

void AllocString(const uint16_t *str, uint16_t **result)
{
    size_t size = sizeof(uint16_t);
    for (const uint16_t *c = str; *c; c++)
        size += sizeof(uint16_t);
    *result = malloc(size);
    memcpy(*result, str, size);
}

int FreeString(uint16_t *bstr)
{
    free(bstr);
    return 0;
}

/* The stand-in knows of no window, so no window is active. */
uint32_t AdaptGetActiveWindow(void)
{
    return 0;
}

int AdaptSetWindowPos(uint32_t hWnd, uint32_t hWndInsertAfter, int x, int y, int cx, int cy, int uFlags)
{
    fprintf(stderr, "AdaptSetWindowPos(%u, %d, %d, %d, %d, %d, %d)\n", hWnd, (int)hWndInsertAfter, x, y, cx, cy, uFlags);
    return 1;
}
