using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Updater.MyControl
{
    /// <summary>A progress bar that fills Value/Maximum of its width with a two-colour horizontal gradient.</summary>
    public class GradientProgressBar : ProgressBar
    {
        private Color _colorStart = Color.FromArgb(81, 119, 199);
        private Color _colorEnd = Color.FromArgb(137, 175, 229);
        private bool _showPercent;

        public GradientProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Color ProgressBarColorStart
        {
            get { return _colorStart; }
            set { _colorStart = value; Invalidate(); }
        }

        public Color ProgressBarColorEnd
        {
            get { return _colorEnd; }
            set { _colorEnd = value; Invalidate(); }
        }

        public bool ShowPercent
        {
            get { return _showPercent; }
            set { _showPercent = value; Invalidate(); }
        }

        /// <summary>Same setting as <see cref="ShowPercent"/>.</summary>
        public bool IsShowPercent
        {
            get { return ShowPercent; }
            set { ShowPercent = value; }
        }

        public new int Value
        {
            get { return base.Value; }
            set
            {
                base.Value = Math.Max(Minimum, Math.Min(Maximum, value));
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var rect = ClientRectangle;
            using (var back = new SolidBrush(BackColor))
            {
                g.FillRectangle(back, rect);
            }
            int range = Maximum - Minimum;
            int width = range <= 0 ? 0 : (int)((long)rect.Width * (base.Value - Minimum) / range);
            if (width > 0 && rect.Height > 0)
            {
                var fill = new Rectangle(rect.X, rect.Y, width, rect.Height);
                using (var brush = new LinearGradientBrush(fill, _colorStart, _colorEnd, LinearGradientMode.Horizontal))
                {
                    g.FillRectangle(brush, fill);
                }
            }
            if (_showPercent && range > 0)
            {
                string text = ((base.Value - Minimum) * 100 / range) + "%";
                TextRenderer.DrawText(g, text, Font, rect, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
