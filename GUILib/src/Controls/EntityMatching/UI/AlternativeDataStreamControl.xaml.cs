/*
 * Filter that matches entities by a boolean value read for its filter type, compared with the
 * state of a checkbox. The checkbox starts checked. Prepare copies its state into a field that
 * IsMatch then compares. ExportData and ImportData round-trip that field as bool text, and import
 * also updates the checkbox.
 */
using System;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Interaction logic for AlternativeDataStreamControl.xaml
    /// </summary>
    public partial class AlternativeDataStreamControl : FilterUserControl
    {
        private bool __IsCheck;
        public AlternativeDataStreamControl(System.Windows.Window owner)
            :base(owner, Enums.FilterType.AlternativeDataStream)
        {
            InitializeComponent();
            CheckBoxEnable.IsChecked = true;
        }

        public override bool IsIgnored { get { return false; } }

        public override void Prepare()
        {
            __IsCheck = CheckBoxEnable.IsChecked.Value;
        }

        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            // Entities with no value for this filter type never match, whatever the checkbox says.
            object value = entity.GetValue(Type);
            if (value == null)
                return false;

            return ((bool)value) == __IsCheck;
        }

        public override string ExportData()
        {
            return __IsCheck.ToString();
        }

        public override bool ImportData(string data)
        {
            if (!bool.TryParse(data, out bool isCheck))
                return false;

            __IsCheck = isCheck;
            CheckBoxEnable.IsChecked = __IsCheck;
            return true;
        }
    }
}
