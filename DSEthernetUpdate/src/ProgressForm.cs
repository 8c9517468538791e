using System;
using System.Threading;
using System.Windows.Forms;

namespace DSEthernetUpdate
{
    /// <summary>
    /// Modal window shown while Program.ConnectToServer runs on a worker thread.
    /// </summary>
    public partial class ProgressForm : Form
    {
        private readonly string __IP;
        private bool __IsConnected;
        private Exception __Error;

        private ProgressForm(string ip)
        {
            InitializeComponent();
            __IP = ip;
            lblStatus.Text = "Connecting to DiskSense unit " + ip + "...";
        }

        /// <summary>
        /// Returns true when connected. An error other than a failed connection is raised here,
        /// on the calling thread.
        /// </summary>
        public static bool ConnectToServer(string ip)
        {
            using (ProgressForm form = new ProgressForm(ip))
            {
                form.ShowDialog();
                if (form.__Error != null) throw form.__Error;
                return form.__IsConnected;
            }
        }

        private void ProgressForm_Shown(object sender, EventArgs e)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    __IsConnected = Program.ConnectToServer(__IP);
                }
                catch (Exception ex)
                {
                    __Error = ex;
                }
                BeginInvoke((Action)Close);
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
