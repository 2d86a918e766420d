/* Stand-in for Windows' user32.dll (a host library, not part of the launcher), built as
   libuser32.so for Mono. Moving the window is the window manager's work here: these only let the
   launcher's drag code run, and log the message that it sends. */
#include <stdint.h>
#include <stdio.h>

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t window, int message, intptr_t wparam, intptr_t lparam)
{
    fprintf(stderr, "user32 stand-in: SendMessage(0x%04x, %ld, %ld)\n", message, (long)wparam, (long)lparam);
    return 0;
}
