using System;
using System.Text;
using System.Windows.Automation;
using Accessibility;

namespace ServerPlugins
{
    /// <summary>
    /// What identifies one window on the path from a top window to a control: class, title (for
    /// the top window), control id, control name (its UI Automation id), MSAA name and index among
    /// look-alikes (set by DesktopUtils.GetWindowAttrList).
    /// </summary>
    internal class WindowDescription
    {
        public string cls = "";
        public string title = "";
        public int ctrlid;
        public string ctrlname = "";
        public string aaname = "";
        public int index;

        public WindowDescription(IntPtr hWnd, bool isMain)
        {
            var sb = new StringBuilder(256);
            User32.GetClassName(hWnd, sb, 256);
            cls = sb.ToString();
            if (isMain)
            {
                sb.Clear();
                User32.GetWindowText(hWnd, sb, 256);
                title = sb.ToString();
                return;
            }
            ctrlid = User32.GetDlgCtrlID(hWnd);
            try
            {
                ctrlname = AutomationElement.FromHandle(hWnd).Current.AutomationId ?? "";
            }
            catch (Exception) { }
            try
            {
                using (var acc = SystemAccessibleObject.FromWindow(hWnd, AccessibleObjectID.OBJID_CLIENT))
                    aaname = acc?.Name ?? "";
            }
            catch (Exception) { }
        }
    }
}
