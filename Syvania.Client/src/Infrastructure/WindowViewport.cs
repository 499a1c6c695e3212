/*
 * Sizes and places a window so it fits the work area of the monitor its owner is on and sits
 * centred over that owner. FitToOwnerMonitor starts from the primary work area, asks Win32 for the
 * owner's monitor work area and converts it from device pixels to WPF units. It then hands the
 * result to Fit, which does the sizing and clamping, and writes the returned bounds back to the
 * window. With no owner, the window is centred within the primary work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Syvania.Client.Infrastructure;

public static class WindowViewport
{
    /// <summary>
    /// Laid out in the order GetMonitorInfo fills it; Size must hold the struct size before the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    public static void FitToOwnerMonitor(Window window, Window? owner)
    {
        var work = SystemParameters.WorkArea;
        if (owner is not null)
        {
            var handle = new WindowInteropHelper(owner).Handle;
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            if (handle != IntPtr.Zero && GetMonitorInfo(MonitorFromWindow(handle, 2), ref info))
            {
                var source = HwndSource.FromHwnd(handle)?.CompositionTarget;
                if (source is not null)
                {
                    // GetMonitorInfo reports device pixels, while Left/Top/Width are
                    // device-independent units, so the corners are transformed to stay correct
                    // under display scaling; if any step fails, the primary work area is kept.
                    var topLeft = source.TransformFromDevice.Transform(
                        new Point(info.Work.Left, info.Work.Top));
                    var bottomRight = source.TransformFromDevice.Transform(
                        new Point(info.Work.Right, info.Work.Bottom));
                    work = new Rect(topLeft, bottomRight);
                }
            }
        }

        var bounds = Fit(work, window.Width, window.Height, owner is null
            ? work
            : new Rect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight));
        // The minimum is lowered first so that a smaller fitted size is not overruled by an
        // existing MinWidth/MinHeight.
        window.MinWidth = Math.Min(window.MinWidth, bounds.Width);
        window.MinHeight = Math.Min(window.MinHeight, bounds.Height);
        window.Width = bounds.Width;
        window.Height = bounds.Height;
        // Manual placement makes WPF use the Left/Top set below instead of its own startup
        // position.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left;
        window.Top = bounds.Top;
    }

    public static Rect Fit(Rect work, double width, double height, Rect owner)
    {
        // Keeps 24 units of margin, at least 1, then centres on the owner and clamps into the work
        // area. Example: work 0,0 1000x700, window 1200x600, owner 100,100 400x300 gives width
        // 976, height 600, left clamp(-188, 0, 24)=0, top clamp(-50, 0, 100)=0.
        width = Math.Min(width, Math.Max(1, work.Width - 24));
        height = Math.Min(height, Math.Max(1, work.Height - 24));
        var left = Math.Clamp(owner.Left + (owner.Width - width) / 2, work.Left, work.Right - width);
        var top = Math.Clamp(owner.Top + (owner.Height - height) / 2, work.Top, work.Bottom - height);
        return new Rect(left, top, width, height);
    }
}
