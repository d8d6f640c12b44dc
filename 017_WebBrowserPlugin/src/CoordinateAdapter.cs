using mshtml;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Coordinate Adapter class
    /// </summary>
    internal class CoordinateAdapter
    {
        /// <summary>
        /// Logical X DPI
        /// </summary>
        private int logicalXDpi = 96;

        /// <summary>
        /// Logical Y DPI
        /// </summary>
        private int logicalYDpi = 96;

        /// <summary>
        /// System X DPI
        /// </summary>
        private int systemXDpi = 96;

        /// <summary>
        /// System Y DPI
        /// </summary>
        private int systemYDpi = 96;

        /// <summary>
        /// Device X DPI
        /// </summary>
        private int deviceXDpi = 96;

        /// <summary>
        /// Device Y DPI
        /// </summary>
        private int deviceYDpi = 96;
        /// <summary>
        /// Coordinate Adapter class constructor
        /// </summary>
        /// <param name="screen">IHTMLScreen object</param>
        public CoordinateAdapter(IHTMLScreen screen)
        {
            // Without IHTMLScreen2, the logical and device DPI stay at their 96 defaults, so every
            // ratio using them is 1.
            if (screen is IHTMLScreen2 screen2 && screen2 != null)
            {
                logicalXDpi = screen2.logicalXDPI;
                logicalYDpi = screen2.logicalYDPI;
                deviceXDpi = screen2.deviceXDPI;
                deviceYDpi = screen2.deviceYDPI;
            }

            // The system DPI is read late-bound by name through reflection. On any failure it
            // stays at 96.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 0 && screen is IHTMLScreen3 screen3 && screen3 != null)
            {
                var type = screen3.GetType();
                try
                {
                    // A thrown exception is swallowed so that a screen lacking these properties
                    // still yields a usable adapter.
                    systemXDpi = (int)type.InvokeMember("systemXDPI", BindingFlags.GetProperty, null, screen3, null, null);
                    systemYDpi = (int)type.InvokeMember("systemYDPI", BindingFlags.GetProperty, null, screen3, null, null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Convert 'logical pixels' to 'system pixels'.
        /// </summary>
        /// <param name="x">Integer value of pixels</param>
        /// <param name="y">Integer value of pixels</param>
        public void LogicalToSystemL(ref int x, ref int y)
        {
            // The ratio is cut to a whole percent before scaling, and adding 0.5 then truncating
            // rounds non-negative results to nearest. For example, system 144 and logical 96 give
            // 150, so x = 10 becomes 15.
            double xPercent = (int)((double)systemXDpi / logicalXDpi * 100.0);
            x = (int)((x * xPercent / 100.0) + 0.5);
            double yPercent = (int)((double)systemYDpi / logicalYDpi * 100.0);
            y = (int)((y * yPercent / 100.0) + 0.5);
        }

        /// <summary>
        /// Convert 'logical pixels' to 'system pixels'.
        /// </summary>
        /// <param name="x">Double value of pixels</param>
        /// <param name="y">Double value of pixels</param>
        public void LogicalToSystemH(ref double x, ref double y)
        {
            // Unlike the integer variant, the full ratio is kept, so results can differ slightly
            // from LogicalToSystemL.
            double ratio = (double)systemXDpi / logicalXDpi;
            x *= ratio;
            ratio = (double)systemYDpi / logicalYDpi;
            y *= ratio;
        }

        /// <summary>
        /// Convert 'system pixels' to 'logical pixels'.
        /// </summary>
        /// <param name="x">Integer value of pixels</param>
        /// <param name="y">Integer value of pixels</param>
        public void SystemToLogicalL(ref int x, ref int y)
        {
            // The truncated percent loses precision. For example, logical 96 and system 144 give
            // 66 rather than 66.67, so x = 150 becomes 99, not 100.
            double xPercent = (int)((double)logicalXDpi / systemXDpi * 100.0);
            x = (int)((x * xPercent / 100.0) + 0.5);
            double yPercent = (int)((double)logicalYDpi / systemYDpi * 100.0);
            y = (int)((y * yPercent / 100.0) + 0.5);
        }

        /// <summary>
        /// Convert 'system pixels' to 'logical pixels'.
        /// </summary>
        /// <param name="x">Double value of pixels</param>
        /// <param name="y">Double value of pixels</param>
        public void SystemToLogicalH(ref double x, ref double y)
        {
            double ratio = (double)logicalXDpi / systemXDpi;
            x *= ratio;
            ratio = (double)logicalYDpi / systemYDpi;
            y *= ratio;
        }

        /// <summary>
        /// Convert 'HTML view pixels' to 'system pixels'.
        /// </summary>
        /// <param name="x">Integer value of pixels</param>
        /// <param name="y">Integer value of pixels</param>
        public void HtmlViewToSystemL(ref int x, ref int y)
        {
            // This scales by device-to-logical DPI, not system DPI, despite the method name. It
            // uses the same whole-percent truncation and rounding as the other integer
            // conversions.
            double xPercent = (int)((double)deviceXDpi / logicalXDpi * 100.0);
            x = (int)((x * xPercent / 100.0) + 0.5);
            double yPercent = (int)((double)deviceYDpi / logicalYDpi * 100.0);
            y = (int)((y * yPercent / 100.0) + 0.5);
        }

        /// <summary>
        /// Convert 'HTML view pixels' to 'system pixels'.
        /// </summary>
        /// <param name="x">Double value of pixels</param>
        /// <param name="y">Double value of pixels</param>
        public void HtmlViewToSystemH(ref double x, ref double y)
        {
            double ratio = (double)deviceXDpi / logicalXDpi;
            x *= ratio;
            ratio = (double)deviceYDpi / logicalYDpi;
            y *= ratio;
        }

        /// <summary>
        /// Convert 'HTML view pixels' to 'logical pixels'.
        /// </summary>
        /// <param name="x">Integer value of pixels</param>
        /// <param name="y">Integer value of pixels</param>
        public void HtmlViewToLogicalL(ref int x, ref int y)
        {
            // This scales by device-to-system DPI, rounded the same way as the other integer
            // conversions.
            double xPercent = (int)((double)deviceXDpi / systemXDpi * 100.0);
            x = (int)((x * xPercent / 100.0) + 0.5);
            double yPercent = (int)((double)deviceYDpi / systemYDpi * 100.0);
            y = (int)((y * yPercent / 100.0) + 0.5);
        }

        /// <summary>
        /// IID_IHTMLScreen3 Guid object
        /// </summary>
        private static Guid IID_IHTMLScreen3 = new Guid("305104A1-98B5-11CF-BB82-00AA00BDCE0B");
    }
}
