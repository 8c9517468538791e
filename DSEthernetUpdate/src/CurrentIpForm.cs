using System;
using System.Windows.Forms;
using Common;

namespace DSEthernetUpdate
{
    /// <summary>
    /// Asks for the unit's address when it cannot be reached. OK retries with the address
    /// entered; Cancel or closing the window ends the program.
    /// </summary>
    public partial class CurrentIpForm : Form
    {
        private readonly InsightConfiguration __Config;

        public CurrentIpForm(InsightConfiguration config)
        {
            InitializeComponent();
            __Config = config;
            tbIp.Text = config.DiskSenseIp;
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            __Config.DiskSenseIp = tbIp.Text.Trim();
            Close();
            // As in MainForm, OK is assigned after Close(), whose FormClosing writes Cancel.
            DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void CurrentIpForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
