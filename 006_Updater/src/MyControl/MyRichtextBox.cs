using System.Drawing;
using System.Windows.Forms;

namespace Updater.MyControl
{
    public class MyRichtextBox : RichTextBox
    {
        /// <summary>Appends <paramref name="text"/> in <paramref name="color"/>, optionally followed by a line break.</summary>
        public void AppendTextColorful(string text, Color color, bool addNewLine = true)
        {
            if (addNewLine)
            {
                text += System.Environment.NewLine;
            }
            SelectionStart = TextLength;
            SelectionLength = 0;
            SelectionColor = color;
            AppendText(text);
            SelectionColor = ForeColor;
        }
    }
}
