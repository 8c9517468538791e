/*
 * Filters entities whose hash text equals a checksum typed into a text box. Prepare stores the box
 * text with spaces removed, and IsMatch, IsIgnored and ExportData read that stored value rather
 * than the box.
 */
using System;
using System.Windows;
using GUILib.Controls.EntityMatching.Enums;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Логика взаимодействия для HashFilterControl.xaml
    /// </summary>
    public partial class HashFilterControl : FilterUserControl
    {
        #region Fields

        private String __CheckSumString;

        #endregion

        #region Constructor

        public HashFilterControl(Window owner)
            : base(owner, FilterType.Hash)
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        public override bool IsIgnored
        {
            get { return String.IsNullOrEmpty(__CheckSumString); }
        }

        #endregion

        #region Methods

        public override void Prepare()
        {
            __CheckSumString = TextBoxCheckSum.Text.Replace(" ", "");
        }

        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");

            if (String.IsNullOrEmpty(__CheckSumString)) return true;

            String hashValue = entity.GetValue(this.Type) as String;

            if (String.IsNullOrEmpty(hashValue)) return false;

            // Plain string equality, so letter case must match: "AB 12" typed becomes "AB12",
            // which does not match "ab12".
            return hashValue == __CheckSumString;
        }

        public override String ExportData()
        {
            // Returns null if neither Prepare nor ImportData has run.
            return __CheckSumString;
        }

        public override Boolean ImportData(String data)
        {
            // Imported text is stored as given, without the space removal that Prepare applies.
            __CheckSumString = data;
            TextBoxCheckSum.Text = __CheckSumString;
            return true;
        }

        #endregion
    }
}
