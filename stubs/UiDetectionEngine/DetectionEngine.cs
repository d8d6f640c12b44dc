// Stand-in for the text recognition (OCR) and image detection engine of UiDetection, a host that is
// not here: it reads what the stand-in desktop shows at a place instead of recognizing pixels.
using System.Drawing;
using System.Windows.Automation;

namespace UiDetection
{
    static class DetectionEngine
    {
        /// <summary>The text in a rectangle of the screen: the value, else the name, of the control at its middle.</summary>
        public static string Recognize(Rectangle screenRect)
        {
            var element = AutomationElement.FromPoint(new System.Windows.Point(screenRect.X + screenRect.Width / 2, screenRect.Y + screenRect.Height / 2));
            if (element == null)
                return "";
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out object value) && !string.IsNullOrEmpty(((ValuePattern)value).Current.Value))
                return ((ValuePattern)value).Current.Value;
            return element.Current.Name ?? "";
        }
    }
}
