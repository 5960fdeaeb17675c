/*
 * Lets a WPF window be dragged by releasing mouse capture and sending it WM_NCLBUTTONDOWN with
 * HTCAPTION, so Windows runs its own title-bar move loop.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace GardaRia.Services;

internal static class WindowNative
{
    private const int WmNcLButtonDown = 0xA1;
    private const int HtCaption = 0x2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public static void Drag(Window window)
    {
        if (window is null) return;
        // Runs on the window's dispatcher thread; a zero handle (no native window yet) or any
        // native failure ends the call silently.
        window.Dispatcher.Invoke(() =>
        {
            try
            {
                var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                if (handle == IntPtr.Zero) return;
                ReleaseCapture();
                SendMessage(handle, WmNcLButtonDown, HtCaption, IntPtr.Zero);
            }
            catch
            {
                // ignore native drag failures
            }
        });
    }
}
