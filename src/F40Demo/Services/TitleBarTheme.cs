using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace F40Demo.Services
{
    /// <summary>
    /// Applies DWM dark/light title bar theme to all windows.
    /// Call Apply() once on window loaded to theme the native title bar.
    /// Call ApplyToAllWindows() when toggling the theme at runtime.
    /// </summary>
    internal static class TitleBarTheme
    {
        // DWM attributes
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19; // Windows 10 1903–1909
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE     = 20; // Windows 10 2004+
        private const int DWMWA_CAPTION_COLOR               = 35; // Windows 11 22000+
        private const int DWMWA_TEXT_COLOR                  = 36; // Windows 11 22000+

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Returns true if dark mode is currently active.
        /// Updated by <see cref="ApplyToAllWindows"/> and read by new window instances.
        /// </summary>
        public static bool IsDark { get; private set; } = true;

        /// <summary>Applies the theme to every open window and globally tags the current state.</summary>
        public static void ApplyToAllWindows(bool dark)
        {
            // Set before the loop so windows that apply later through SourceInitialized read the
            // new state.
            IsDark = dark;
            foreach (Window w in Application.Current.Windows)
                Apply(w);
        }

        /// <summary>Applies the current theme to a single window.</summary>
        public static void Apply(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // The handle is zero until the native window exists; the deferred handler reruns Apply
            // once it does.
            if (hwnd == IntPtr.Zero)
            {
                // Not yet shown — apply after HWND is created
                window.SourceInitialized += (_, _) => Apply(window);
                return;
            }

            // DWM reads a 4-byte BOOL, hence an int passed with sizeof(int).
            int dark = IsDark ? 1 : 0;

            // Dark / light caption border
            if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, sizeof(int));

            // Caption (title bar) background — uses the active background color
            var bgBrush = Application.Current.TryFindResource("BgSurfaceBrush") as SolidColorBrush;
            // A missing or non-solid brush leaves the caption at its system color.
            if (bgBrush is not null)
            {
                int color = ToColorRef(bgBrush.Color);
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref color, sizeof(int));
            }

            // Caption text — uses the active primary text color
            var textBrush = Application.Current.TryFindResource("TxtPrimaryBrush") as SolidColorBrush;
            if (textBrush is not null)
            {
                int textColor = ToColorRef(textBrush.Color);
                DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref textColor, sizeof(int));
            }
        }

        /// <summary>DWM COLORREF is BGR (not RGB). Alpha must be 0x00 (stripped).</summary>
        private static int ToColorRef(Color c)
            => c.R | (c.G << 8) | (c.B << 16);
    }
}
