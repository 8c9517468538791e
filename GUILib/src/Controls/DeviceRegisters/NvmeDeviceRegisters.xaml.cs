/*
 * Code-behind of a user control whose layout comes from its XAML through InitializeComponent. It
 * exposes one dependency property holding an NvmeDeviceRegistersStatus. The property has no change
 * callback, so any reaction to a new status happens through bindings, not through code here.
 */
using System.Windows;
using System.Windows.Controls;


using System.Runtime.CompilerServices;


namespace GUILib.Controls.DeviceRegisters
{
    /// <summary>
    /// Interakční logika pro NvmeDeviceRegisters.xaml
    /// </summary>
    public partial class NvmeDeviceRegisters : UserControl
    {


        #region DEPENDENCY PROPERTIES

        /// <summary>
        /// Defaults to null until a status object is assigned.
        /// </summary>
        public static readonly DependencyProperty DeviceRegistersStatusProperty = DependencyProperty.Register("DeviceRegistersStatus", typeof(NvmeDeviceRegistersStatus), typeof(NvmeDeviceRegisters), new PropertyMetadata(null));

        #endregion

        #region CLR PROPERTIES

        public NvmeDeviceRegistersStatus DeviceRegistersStatus
        {
            get
            {
                return (NvmeDeviceRegistersStatus)GetValue(DeviceRegistersStatusProperty);
            }
            set
            {
                SetValue(DeviceRegistersStatusProperty, value);
            }
        }

        #endregion


        public NvmeDeviceRegisters()
        {
            InitializeComponent();
        }

    }
}
