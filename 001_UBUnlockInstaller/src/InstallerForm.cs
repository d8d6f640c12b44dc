/*
 * Dialog whose buttons both hand off to Program.Exec, true to install and false to uninstall. The
 * uninstall button starts hidden, so only install is offered.
 */
using System;
using System.Windows.Forms;
using System.Configuration.Install;

namespace UBUnlockInstaller
{
    public partial class InstallerForm : Form
    {
        public InstallerForm()
        {
            InitializeComponent();
        }
        private void InstallButton_Click(object sender, EventArgs e)
        {
            Program.Exec(true);
        }

        private void UninstallButton_Click(object sender, EventArgs e)
        {
            Program.Exec(false);
        }
    }
}
