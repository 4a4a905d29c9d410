/*
 * Draws the main window's title bar in the panel's teal with white caption text, through the
 * Desktop Window Manager. Windows before 11 ignores these attributes; a runtime without dwmapi.dll
 * keeps its own frame.
 */
using System;
using System.Runtime.InteropServices;

internal static class WindowTheme
{
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    public static void Apply(IntPtr handle)
    {
        // 35 is DWMWA_CAPTION_COLOR and 36 DWMWA_TEXT_COLOR; a COLORREF is 0x00BBGGRR, so the
        // caption is RGB(26,104,97), the colour of the window's buttons.
        int caption = 0x0061681A, text = 0x00FFFFFF;
        try { DwmSetWindowAttribute(handle, 35, ref caption, 4); DwmSetWindowAttribute(handle, 36, ref text, 4); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }
}
