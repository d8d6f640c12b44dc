using System.Drawing;

namespace Updater.Properties
{
    /// <summary>Images used by the forms. The original images are not available, so each is a blank bitmap made in code.</summary>
    internal static class Resources
    {
        private static Bitmap _sysbtnCloseNormal;
        private static Bitmap _sysbtnCloseHover;

        /// <summary>Close button, normal state (blank 28x29 placeholder).</summary>
        internal static Bitmap sysbtn_close_normal
        {
            get { return _sysbtnCloseNormal ?? (_sysbtnCloseNormal = new Bitmap(28, 29)); }
        }

        /// <summary>Close button, hover state (blank 28x29 placeholder).</summary>
        internal static Bitmap sysbtn_close_hover
        {
            get { return _sysbtnCloseHover ?? (_sysbtnCloseHover = new Bitmap(28, 29)); }
        }
    }
}
