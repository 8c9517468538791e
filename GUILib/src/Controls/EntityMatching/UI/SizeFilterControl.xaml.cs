/*
 * Filters entities by a size compared with one or two borders, using a mode (more than, less than,
 * between, equals) and a size unit picked from combo boxes. The constructor fills both combo boxes
 * with display strings in Enum.GetValues order, so a combo index equals the enum's position;
 * SetFilterMode and SetSizeMode rely on this. The selection handlers turn the chosen string back
 * into __CurrentMode and __CurrentSizeType. The border text boxes update LeftBorder and
 * RigthBorder, which raise PropertyChanged for bindings. Prepare does nothing, so IsMatch reads
 * this live state.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Common;
using GUILib.Controls.EntityMatching.Enums;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Логика взаимодействия для SizeFilterControl.xaml
    /// </summary>
    public partial class SizeFilterControl : FilterUserControl, INotifyPropertyChanged
    {
        #region Fields

        private const String SEPARATOR = ":";

        private SizeFilterMode __CurrentMode;

        private SizeType __CurrentSizeType;

        private Int64? __LeftBorder;
        /// <summary>
        /// True only in Between mode; set by the mode selection handler and bound through
        /// PropertyChanged.
        /// </summary>
        private Boolean __IsRigthBorderEnable;
        private Int64? __RigthBorder;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructor

        public SizeFilterControl(Window owner)
            : base(owner, FilterType.Size)
        {
            InitializeComponent();

            // Set current
            DataContext = this;

            // Items are display strings, not enum values; the handlers convert them back by text
            // lookup.
            for (int i = 0; i < Enum.GetValues(typeof(SizeFilterMode)).Length; i++)
            {
                ComboBoxSizeFilterMode.Items.Add(((SizeFilterMode[])Enum.GetValues(typeof(SizeFilterMode)))[i].GetString());
            }
            for (int i = 0; i < Enum.GetValues(typeof(SizeType)).Length; i++)
            {
                ComboBoxSizeExtention.Items.Add(((SizeType[])Enum.GetValues(typeof(SizeType)))[i].GetString());
            }

            // Defaults are applied by selecting combo entries; the mode and unit fields are
            // written only by the selection handlers and ImportData.
            SetFilterMode(SizeFilterMode.MoreThan);
            SetSizeMode(SizeType.KBytes);
        }
        #endregion

        #region Properties

        public bool IsRigthBorderEnable
        {
            get { return __IsRigthBorderEnable; }
            set
            {
                __IsRigthBorderEnable = value;
                OnPropertyChanged();
            }
        }

        public Int64? LeftBorder
        {
            get { return __LeftBorder; }
            set
            {
                __LeftBorder = value;
                OnPropertyChanged();
            }
        }

        public Int64? RigthBorder
        {
            get { return __RigthBorder; }
            set
            {
                __RigthBorder = value;
                OnPropertyChanged();
            }
        }

        public override bool IsIgnored
        {
            get
            {
                // Between needs both borders and every other mode needs only the left one; a
                // missing needed border means the filter is ignored.
                return IsRigthBorderEnable ?
                    __LeftBorder == null || __RigthBorder == null :
                    __LeftBorder == null;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Nothing to snapshot: IsMatch reads the bound borders and the current mode directly.
        /// </summary>
        public override void Prepare()
        {

        }

        private void SetFilterMode(SizeFilterMode mode)
        {
            // Finds the same index the constructor used when adding items, since both loops walk
            // Enum.GetValues in the same order.
            for (Int32 i = 0; i < Enum.GetValues(typeof(SizeFilterMode)).Length; i++)
            {
                if (((SizeFilterMode[])Enum.GetValues(typeof(SizeFilterMode)))[i] == mode)
                {
                    ComboBoxSizeFilterMode.SelectedIndex = i;
                    break;
                }
            }
        }

        private void SetSizeMode(SizeType mode)
        {
            for (Int32 i = 0; i < Enum.GetValues(typeof(SizeType)).Length; i++)
            {
                if (((SizeType[])Enum.GetValues(typeof(SizeType)))[i] == mode)
                {
                    ComboBoxSizeExtention.SelectedIndex = i;
                    break;
                }
            }
        }


        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");

            Object objValue = entity.GetValue(Type);
            if (objValue == null) return false;
            // Unboxing requires a boxed Int64; any other type throws InvalidCastException.
            Int64 value = (Int64)objValue;

            Int64? left;
            // No left border matches everything, in line with IsIgnored.
            if (LeftBorder == null) return true;
            // The border is scaled by the unit's GetDecimalMultiplier before it is compared with
            // the raw value; Int64 multiplication is unchecked by default, so an overflowing
            // product wraps instead of throwing.
            left = LeftBorder * __CurrentSizeType.GetDecimalMultiplier();

            switch (__CurrentMode)
            {
                case SizeFilterMode.LessThan:
                    // Strict: a value equal to the border does not match.
                    return value < left.Value;

                case SizeFilterMode.MoreThan:
                    return value > left.Value;

                case SizeFilterMode.Between:
                    if (RigthBorder == null) return false;
                    // Inclusive at both ends: with borders 5 and 10 and multiplier m, values from
                    // 5m through 10m match. A missing right border fails every entity in this
                    // mode.
                    return (value >= left.Value && value <= RigthBorder.Value * __CurrentSizeType.GetDecimalMultiplier());

                case SizeFilterMode.Equals:
                    return value == left.Value;

                default:
                    throw new NotImplementedException();
            }
        }

        public override String ExportData()
        {
            // Null borders become empty segments, so MoreThan with left 5, no right border and
            // KBytes exports as "MoreThan:5::KBytes".
            return __CurrentMode + SEPARATOR + __LeftBorder + SEPARATOR + __RigthBorder + SEPARATOR + __CurrentSizeType;
        }

        public override Boolean ImportData(String data)
        {
            String[] data_arr = data.Split(new[] {SEPARATOR}, StringSplitOptions.None);

            // Fewer than four parts is rejected; extra parts are ignored.
            if (data_arr.Length < 4) return false;

            Int64 left = 0;
            Int64 rigth = 0;

            // Enum.TryParse writes straight into __CurrentMode and __CurrentSizeType even when it
            // fails, so an early return can leave them changed.
            if (!Enum.TryParse(data_arr[0], out __CurrentMode)) return false;
            // An empty field leaves the value at 0; such a border is restored as null below.
            if (!String.IsNullOrEmpty(data_arr[1]) && !Int64.TryParse(data_arr[1], out left)) return false;
            if (!String.IsNullOrEmpty(data_arr[2]) && !Int64.TryParse(data_arr[2], out rigth)) return false;
            if (!Enum.TryParse(data_arr[3], out __CurrentSizeType)) return false;
            
            // Установка DataContext через свойства
            LeftBorder = String.IsNullOrEmpty(data_arr[1]) ? (Int64?)null : left;
            RigthBorder = String.IsNullOrEmpty(data_arr[2]) ? (Int64?)null : rigth;
            // The text boxes are refilled after the properties so the controls show the imported
            // borders; a null border shows as empty text.
            NumericTextBoxLeftBorder.Text = LeftBorder.ToString();
            NumericTextBoxRigthBorder.Text = RigthBorder.ToString();

            // IsRigthBorderEnable is not set here; only the mode selection handler sets it.
            SetFilterMode(__CurrentMode);
            SetSizeMode(__CurrentSizeType);
            return true;
        }


        /// <summary>
        /// CallerMemberName supplies the calling property's name, for example "LeftBorder".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void ComboBoxSizeFilterMode_OnSelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            if (e == null || e.AddedItems.Count <= 0) return;

            // A string that matches no mode throws from GetModeByString.
            __CurrentMode = SizeFilterModeExtensions.GetModeByString((String)e.AddedItems[0]);
            IsRigthBorderEnable = __CurrentMode == SizeFilterMode.Between;
        }

        private void NumericTextBoxLeftBorder_OnTextChanged(Object sender, TextChangedEventArgs e)
        {
            // Each text change updates the border at once, so IsMatch sees it without Prepare.
            LeftBorder = NumericTextBoxLeftBorder.Value;
        }

        private void NumericTextBoxRigthBorder_OnTextChanged(Object sender, TextChangedEventArgs e)
        {
            RigthBorder = NumericTextBoxRigthBorder.Value;
        }

        private void ComboBoxSizeExtention_OnSelectionChanged(Object sender, SelectionChangedEventArgs e)
        {
            if (e == null || e.AddedItems.Count <= 0) return;

            __CurrentSizeType = SizeTypeExtension.GetSizeTypeByString((String)e.AddedItems[0]);
        }

        #endregion
    }
}
