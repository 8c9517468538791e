/*
 * Filters entities by a byte prefix typed into a hex-capable text box. Prepare copies the box's
 * bytes into __FilterBytes, which IsMatch and IsIgnored then read, so Prepare must run after
 * editing and before matching. ExportData and ImportData save and restore the box text and its hex
 * flag as two lines.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Common;
using GUILib.Controls.EntityMatching.Enums;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Логика взаимодействия для FirstBytesFilterControl.xaml
    /// </summary>
    public partial class FirstBytesFilterControl : FilterUserControl
    {
        #region Fields

        private const String SEPARATOR = "\n";

        private Byte[] __FilterBytes;

        #endregion

        #region Constructor

        public FirstBytesFilterControl(Window owner)
            : base(owner, FilterType.FirstBytes)
        {
            InitializeComponent();
        }

        #endregion

        private void FirstBytesFilterControl_OnLoaded(Object sender, RoutedEventArgs e)
        {
            TextBoxWithHexBytes.IsHex = true;
        }

        #region Properties

        public override bool IsIgnored
        {
            // A null byte array from the text box disables the filter.
            get { return __FilterBytes == null; }
        }

        #endregion

        #region Methods

        public override void Prepare()
        {
            __FilterBytes = TextBoxWithHexBytes.GetBytes();
        }


        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");

            if (__FilterBytes == null) return true;

            Int32 length = __FilterBytes.Length;

            // An empty prefix matches every entity.
            if (length == 0) return true;

            // The entity is asked for as many bytes as the prefix has; a shorter result or a value
            // that is not a byte array fails the match.
            Byte[] bytes = entity.GetValue(Type, length) as Byte[];

            if (bytes == null) return false;

            if (bytes.Length < length) return false;

            for (Int32 i = 0; i < length; i++)
            {
                if (bytes[i] != __FilterBytes[i]) return false;
            }

            return true;
        }

        public override String ExportData()
        {
            // For example, text "01 02" in hex mode exports as "01 02\nTrue".
            return TextBoxWithHexBytes.Text + SEPARATOR + TextBoxWithHexBytes.IsHex;
        }

        public override Boolean ImportData(String data)
        {
            String[] datas = data.Split(new[] {SEPARATOR}, StringSplitOptions.None);

            // The text is restored before the flag is parsed, so a bad flag returns false with the
            // text already replaced; __FilterBytes keeps its old value until Prepare runs again.
            if (datas.Length < 2) return false;

            TextBoxWithHexBytes.Text = datas[0];

            Boolean isHex;
            if (!Boolean.TryParse(datas[1], out isHex)) return false;
            TextBoxWithHexBytes.IsHex = isHex;

            return true;
        }

        #endregion
    }
}
