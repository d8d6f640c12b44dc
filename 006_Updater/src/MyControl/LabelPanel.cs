using System.Drawing;
using System.Windows.Forms;

namespace Updater.MyControl
{
    /// <summary>A Label that can optionally draw a line along its bottom edge.</summary>
    public class LabelPanel : Label
    {
        private bool _isDispayBottomLine;

        public bool IsDispayBottomLine
        {
            get { return _isDispayBottomLine; }
            set { _isDispayBottomLine = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_isDispayBottomLine)
            {
                using (var pen = new Pen(ForeColor))
                {
                    e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }
            }
        }
    }
}
