/*
 * Stand-in for user32.dll's GetAsyncKeyState (Windows), which BaseTool.IsKeyPressed calls
 * through [DllImport("user32.dll")]. Built by stubs/Stubs.csproj into libevuser32.so and mapped
 * to "user32.dll" by src/EVLibrary.dll.config (a Mono dllmap).
 *
 * Answers from the X server whether a letter key (Windows virtual-key codes 'A'-'Z', the only
 * keys the tools ask about) is down now: 0x8000 when it is, 0 when it is not, for any other
 * code, or when there is no display.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

short GetAsyncKeyState(int vk)
{
    if (vk < 'A' || vk > 'Z')
        return 0;
    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;

    char keys[32];
    XQueryKeymap(display, keys);
    KeyCode code = XKeysymToKeycode(display, XK_a + (vk - 'A'));
    return (code != 0 && (keys[code / 8] & (1 << (code % 8)))) ? (short)0x8000 : 0;
}
