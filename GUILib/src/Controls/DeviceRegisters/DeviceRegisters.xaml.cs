/*
 * Exposes a DeviceRegistersStatus value as a WPF dependency property on a user control, so XAML
 * can bind to it and the control's own markup can read it.
 */
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.DeviceRegisters
{
    /// <summary>
    /// Interaction logic for DeviceRegisters.xaml
    /// </summary>
    public sealed partial class DeviceRegisters : UserControl
    {
        /// <summary>
        /// Registered with a null default, so the property reads null until something sets or binds
        /// it.
        /// </summary>
        public static readonly DependencyProperty DeviceRegistersStatusProperty = DependencyProperty.Register(nameof(DeviceRegistersStatus),
            typeof(DeviceRegistersStatus), typeof(DeviceRegisters), new PropertyMetadata(null));

        public DeviceRegisters()
        {
            this.InitializeComponent();
        }

        public DeviceRegistersStatus DeviceRegistersStatus
        {
            get => (DeviceRegistersStatus)GetValue(DeviceRegistersStatusProperty);
            set => SetValue(DeviceRegistersStatusProperty, value);
        }
    }
}
