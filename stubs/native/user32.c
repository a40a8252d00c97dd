/*
 * Stand-in for user32.dll's GetAsyncKeyState (Windows), which BaseTool.IsKeyPressed calls
 * through [DllImport("user32.dll")]. Built by stubs/Stubs.csproj into libevuser32.so and mapped
 * to "user32.dll" by src/EVLibrary.dll.config (a Mono dllmap).
 *
 * Answers from the X server whether a key (a Windows virtual-key code) or mouse button is down
 * now: 0x8000 when it is, 0 when it is not or there is no display.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *display;

/* The keysyms of a virtual-key code (at most two: left and right), or 0 if unknown. */
static int vk_keysyms(int vk, KeySym *syms)
{
    if (vk >= 'A' && vk <= 'Z') { syms[0] = XK_a + (vk - 'A'); return 1; }
    if (vk >= '0' && vk <= '9') { syms[0] = XK_0 + (vk - '0'); return 1; }
    if (vk >= 0x60 && vk <= 0x69) { syms[0] = XK_KP_0 + (vk - 0x60); return 1; }
    if (vk >= 0x70 && vk <= 0x87) { syms[0] = XK_F1 + (vk - 0x70); return 1; }
    switch (vk)
    {
    case 0x08: syms[0] = XK_BackSpace; return 1;
    case 0x09: syms[0] = XK_Tab; return 1;
    case 0x0D: syms[0] = XK_Return; return 1;
    case 0x10: syms[0] = XK_Shift_L; syms[1] = XK_Shift_R; return 2;
    case 0x11: syms[0] = XK_Control_L; syms[1] = XK_Control_R; return 2;
    case 0x12: syms[0] = XK_Alt_L; syms[1] = XK_Alt_R; return 2;
    case 0x1B: syms[0] = XK_Escape; return 1;
    case 0x20: syms[0] = XK_space; return 1;
    case 0x21: syms[0] = XK_Prior; return 1;
    case 0x22: syms[0] = XK_Next; return 1;
    case 0x23: syms[0] = XK_End; return 1;
    case 0x24: syms[0] = XK_Home; return 1;
    case 0x25: syms[0] = XK_Left; return 1;
    case 0x26: syms[0] = XK_Up; return 1;
    case 0x27: syms[0] = XK_Right; return 1;
    case 0x28: syms[0] = XK_Down; return 1;
    case 0x2D: syms[0] = XK_Insert; return 1;
    case 0x2E: syms[0] = XK_Delete; return 1;
    case 0xA0: syms[0] = XK_Shift_L; return 1;
    case 0xA1: syms[0] = XK_Shift_R; return 1;
    case 0xA2: syms[0] = XK_Control_L; return 1;
    case 0xA3: syms[0] = XK_Control_R; return 1;
    case 0xA4: syms[0] = XK_Alt_L; return 1;
    case 0xA5: syms[0] = XK_Alt_R; return 1;
    }
    return 0;
}

short GetAsyncKeyState(int vk)
{
    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;

    /* Mouse buttons: VK_LBUTTON 1, VK_RBUTTON 2, VK_MBUTTON 4. */
    if (vk == 0x01 || vk == 0x02 || vk == 0x04)
    {
        Window root, child;
        int rx, ry, wx, wy;
        unsigned int mask;
        unsigned int button = vk == 0x01 ? Button1Mask : vk == 0x02 ? Button3Mask : Button2Mask;
        if (!XQueryPointer(display, DefaultRootWindow(display), &root, &child, &rx, &ry, &wx, &wy, &mask))
            return 0;
        return (mask & button) ? (short)0x8000 : 0;
    }

    KeySym syms[2];
    int count = vk_keysyms(vk, syms);
    if (count == 0)
        return 0;
    char keys[32];
    XQueryKeymap(display, keys);
    for (int i = 0; i < count; i++)
    {
        KeyCode code = XKeysymToKeycode(display, syms[i]);
        if (code != 0 && (keys[code / 8] & (1 << (code % 8))))
            return (short)0x8000;
    }
    return 0;
}
