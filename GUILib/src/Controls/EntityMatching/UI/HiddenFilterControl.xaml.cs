/*
 * Filters entities on a Boolean attribute value chosen with a check box. Prepare copies the check
 * box state into __IsHidden, which IsMatch compares against and ExportData writes as "True" or
 * "False".
 */
using System;
using System.Windows;
using GUILib.Controls.EntityMatching.Enums;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Логика взаимодействия для HiddenFilterControl.xaml
    /// </summary>
    public partial class HiddenFilterControl : FilterUserControl
    {
        #region Fields

        private Boolean __IsHidden;

        #endregion

        #region Constructor

        public HiddenFilterControl(Window owner)
            : base(owner, FilterType.Hidden)
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        public override bool IsIgnored
        {
            // Never ignored: an unchecked box still filters for entities whose value is false.
            get { return false; }
        }

        #endregion

        #region Methods

        public override void Prepare()
        {
            // An indeterminate (null) check state counts as unchecked.
            __IsHidden = CheckBoxHidden.IsChecked.HasValue && CheckBoxHidden.IsChecked.Value;
        }

        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");

            Object objValue = entity.GetValue(Type);
            if(objValue == null) return false;

            // A non-null value that is not a Boolean throws InvalidCastException here.
            return (Boolean)objValue == __IsHidden;
        }

        public override String ExportData()
        {
            return __IsHidden.ToString();
        }

        public override Boolean ImportData(String data)
        {
            Boolean IsChecked;
            if (!Boolean.TryParse(data, out IsChecked)) return false;
            __IsHidden = IsChecked;

            CheckBoxHidden.IsChecked = __IsHidden;
            return true;
        }

        #endregion
    }
}
