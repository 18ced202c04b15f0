using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace MondiRadio.UI;

public static class RenderFallback
{
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint hdc);
    [DllImport("gdi32.dll")] private static extern uint GetPixel(nint hdc, int x, int y);

    /// <summary>
    /// True whether software mode was set here or elsewhere in the process.
    /// </summary>
    public static bool SoftwareForced => RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly;

    public static void ForceSoftware(string reason, Action<string>? log)
    {
        if (SoftwareForced)
            return;
        log?.Invoke("software rendering: " + reason);
        // The process-wide mode only covers windows created later. Existing windows are switched
        // one by one through their HwndSource.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        foreach (Window w in Application.Current.Windows)
            if (PresentationSource.FromVisual(w) is HwndSource src)
                src.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
    }

    public static void Watch(Window window, FrameworkElement darkAnchor, Action<string>? log)
    {
        // Set once a probe reads a real pixel or fails. After that, no timer is re-armed.
        bool done = false;

        void Probe()
        {
            if (done || SoftwareForced)
                return;
            // Only sample a window that is really on screen and active: a
            // minimized or backgrounded window would be copied as blank and
            // misread as a broken pipeline.
            if (!window.IsActive || !window.IsVisible || window.WindowState == WindowState.Minimized
                || darkAnchor.ActualWidth < 4)
                return;
            try
            {
                var p = darkAnchor.PointToScreen(new Point(darkAnchor.ActualWidth / 2, darkAnchor.ActualHeight / 2));
                // A screen DC reads what is actually presented, not the visual tree WPF believes
                // it drew.
                var dc = GetDC(nint.Zero);
                try
                {
                    uint c = GetPixel(dc, (int)p.X, (int)p.Y);
                    if (c == 0xFFFFFFFF)
                        return; // off-screen probe point - try again on reactivation
                    done = true;
                    // A COLORREF is 0x00BBGGRR, with red in the lowest byte.
                    uint r = c & 0xFF, g = (c >> 8) & 0xFF, b = (c >> 16) & 0xFF;
                    // The anchor is painted dark. White under it means the
                    // hardware pipeline presented an empty surface. Software
                    // rendering paints correctly; the cost is one re-render.
                    if (r > 250 && g > 250 && b > 250)
                        ForceSoftware("the hardware pipeline presented a blank window", log);
                }
                finally { ReleaseDC(nint.Zero, dc); }
            }
            catch (Exception ex)
            {
                done = true; // a probe that cannot run must not run forever
                log?.Invoke("render probe failed: " + ex.Message);
            }
        }

        void Arm()
        {
            // Idle priority plus 900 ms lets the first frame reach the screen before sampling.
            var t = new DispatcherTimer(DispatcherPriority.ApplicationIdle, window.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(900)
            };
            // One-shot: the timer stops itself before probing.
            t.Tick += (_, _) => { t.Stop(); Probe(); };
            t.Start();
        }

        window.ContentRendered += (_, _) => Arm();
        // Every activation re-arms until a probe concludes. Overlapping timers are harmless
        // because Probe checks done.
        window.Activated += (_, _) => { if (!done) Arm(); };
    }
}
