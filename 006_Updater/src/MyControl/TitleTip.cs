using System.Drawing;
using System.Windows.Forms;

namespace Updater.MyControl
{
    /// <summary>A small yes/no prompt showing a message; ShowDialog returns DialogResult.Yes or DialogResult.No.</summary>
    public class TitleTip : Form
    {
        public TitleTip(string message)
        {
            Text = "提示";
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 110);

            var label = new Label
            {
                Text = message,
                Location = new Point(12, 12),
                Size = new Size(276, 50),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var yes = new Button { Text = "是", DialogResult = DialogResult.Yes, Location = new Point(62, 72), Size = new Size(80, 26) };
            var no = new Button { Text = "否", DialogResult = DialogResult.No, Location = new Point(158, 72), Size = new Size(80, 26) };

            Controls.Add(label);
            Controls.Add(yes);
            Controls.Add(no);
            AcceptButton = yes;
            CancelButton = no;
        }
    }
}
