using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ServerPlugins;

namespace WpfGui
{
    /// <summary>
    /// Shows the recognition boxes over a screenshot (CVMain) with the tips window (CVTips), and hands
    /// the user's picks on to DeputyServer as a click from a point to a start point.
    /// </summary>
    public static class CVGUI
    {
        static CVMain _main;
        static CVTips _tips;

        /// <summary>Screen pixels to WPF units at the deputy's DPI scale (in percent).</summary>
        public static double phy2logic(double value) => value * 100 / DeputyServer.Instance.CurrentDPIScale;

        public static double logic2phy(double value) => value * DeputyServer.Instance.CurrentDPIScale / 100;

        /// <summary>Opens the overlay on the screen region with its screenshot and boxes, waiting for a pick.</summary>
        public static void Show(string bgImg, List<CVObject> boxes, double x, double y, double width, double height)
        {
            InstallResources();
            CVPorts.Status = CV_STATUS.CV_WAITING;
            _main = new CVMain(boxes);
            _main.Init(bgImg, x, y, width, height);
            _main.Show();
            _tips = new CVTips();
            _tips.Show();
        }

        public static void Close()
        {
            _main?.Close();
            _tips?.Close();
        }

        /// <summary>A region picked (its end point, then its start point): locked, and handed on.</summary>
        public static void onSelect(int x, int y, int x0, int y0)
        {
            CVPorts.Status = CV_STATUS.CV_LOCK_SELECTING;
            DeputyServer.Instance.OnClick(x, y, x0, y0);
        }

        /// <summary>A box linked to the locked region, at the point: handed on.</summary>
        public static void onBind(int x, int y)
        {
            DeputyServer.Instance.OnClick(x, y, x, y);
        }

        public static void clearSelected()
        {
            _main?.clearSelected();
            CVPorts.Status = CV_STATUS.CV_WAITING;
        }

        public static void clearBind()
        {
            _main?.clearBind();
        }

        public static void showAll()
        {
            _main?.showAll();
        }

        /// <summary>The brushes and box types the windows look up, as the application's resources.</summary>
        static void InstallResources()
        {
            if (Application.Current == null)
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            ResourceDictionary resources = Application.Current.Resources;
            if (resources.Contains("_selectedBrush"))
                return;
            resources["_selectedFillBrush"] = new SolidColorBrush(Color.FromArgb(0x40, 0x1E, 0x90, 0xFF));
            resources["_selectedBrush"] = new SolidColorBrush(Color.FromRgb(0x1E, 0x90, 0xFF));
            resources["_warningFillBrush"] = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0x45, 0x00));
            resources["_warningBrush"] = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x00));
            resources["_linkedFillBrush"] = new SolidColorBrush(Color.FromArgb(0x40, 0x32, 0xCD, 0x32));
            resources["_linkedBrush"] = new SolidColorBrush(Color.FromRgb(0x32, 0xCD, 0x32));
            resources["_linkLineBrush"] = new SolidColorBrush(Color.FromRgb(0x32, 0xCD, 0x32));
            // A cross on a red disc.
            var cross = new GeometryDrawing(Brushes.Red, new Pen(Brushes.White, 2), Geometry.Parse("M0,0 M10,10 M2,2 L8,8 M8,2 L2,8"));
            resources["_closeBtnBrush"] = new DrawingBrush(cross);
            resources["_boxTypeSource"] = new[] { new { Description = "Element", Value = 0 }, new { Description = "Text", Value = 1 } };
        }
    }
}
