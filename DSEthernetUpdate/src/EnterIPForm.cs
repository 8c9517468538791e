using System;
using System.Windows.Forms;

namespace DSEthernetUpdate
{
    /// <summary>
    /// Asks for one "ip/mask" entry. OK is enabled only while the validator accepts the text.
    /// </summary>
    public partial class EnterIPForm : Form
    {
        private readonly Func<string, bool> __Validator;

        private EnterIPForm(Func<string, bool> validator)
        {
            InitializeComponent();
            __Validator = validator;
        }

        /// <summary>
        /// Returns the text entered, or null on Cancel.
        /// </summary>
        public static string ShowTo(string initial, Func<string, bool> validator, IWin32Window owner)
        {
            using (EnterIPForm form = new EnterIPForm(validator))
            {
                form.tbIp.Text = initial ?? "";
                form.tbIp_TextChanged(form, EventArgs.Empty);
                return form.ShowDialog(owner) == DialogResult.OK ? form.tbIp.Text.Trim() : null;
            }
        }

        private void tbIp_TextChanged(object sender, EventArgs e)
        {
            btnOK.Enabled = __Validator(tbIp.Text.Trim());
        }
    }
}
