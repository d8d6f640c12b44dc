using System.Drawing;
using System.Windows.Forms;

namespace Updater.MyControl
{
    /// <summary>A Label with the text-effect settings the designer code assigns; drawn as a plain label.</summary>
    public class LabelEx : Label
    {
        public ArtTextStyle ArtTextStyle { get; set; } = ArtTextStyle.None;
        public Color BorderColor { get; set; } = Color.White;
        public int BorderSize { get; set; } = 1;
        public bool Effect { get; set; }
        public int EffectWidth { get; set; }
        public Color EffetBack { get; set; } = Color.Empty;
    }
}
