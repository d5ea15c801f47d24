/* Stand-in for Windows' user32.dll (the window manager's API), built into libuser32.so for
   Mono. It holds only the four functions that ShellForm imports. It moves no window, which is
   the window manager's work, and it takes no hotkey: RegisterHotKey answers that another
   program holds the combination. */
#include <stdint.h>

typedef int BOOL;

BOOL ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(void *hWnd, unsigned int msg, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

BOOL RegisterHotKey(void *hWnd, int id, unsigned int fsModifiers, unsigned int vk)
{
    return 0;
}

BOOL UnregisterHotKey(void *hWnd, int id)
{
    return 1;
}
