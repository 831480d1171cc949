/*
 * Stand-in for the Windows user32 functions renraNor declares with
 * DllImport("user32.dll"). On Linux, Mono maps "user32.dll" to libuser32.so
 * beside the exe; stubs/Native.targets builds this file there.
 *
 * There are no native windows under Mono's WinForms, so every call is plain:
 *   SendMessage      does nothing, returns 0 (the "not handled" result).
 *   MoveWindow       does nothing, returns 1 (success; Mono lays the window out itself).
 *   GetSystemMenu    returns 0 (no system menu handle).
 *   EnableMenuItem   returns 0 (the item's previous state: enabled).
 *   GetDpiForWindow  returns 96 (100% scaling).
 *
 * Types follow the C# declarations: IntPtr is a pointer, uint is unsigned int,
 * bool is marshalled as a 4-byte Win32 BOOL (int).
 */
#include <stdint.h>

#if defined(_WIN32)
#define USER32_EXPORT __declspec(dllexport)
#else
#define USER32_EXPORT __attribute__((visibility("default")))
#endif

USER32_EXPORT intptr_t SendMessage(void *hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 0;
}

USER32_EXPORT int MoveWindow(void *hWnd, int x, int y, int width, int height, int repaint)
{
    (void)hWnd; (void)x; (void)y; (void)width; (void)height; (void)repaint;
    return 1;
}

USER32_EXPORT void *GetSystemMenu(void *hWnd, int revert)
{
    (void)hWnd; (void)revert;
    return 0;
}

USER32_EXPORT int EnableMenuItem(void *hMenu, unsigned int idEnableItem, unsigned int enable)
{
    (void)hMenu; (void)idEnableItem; (void)enable;
    return 0;
}

USER32_EXPORT int GetDpiForWindow(void *hWnd)
{
    (void)hWnd;
    return 96;
}
