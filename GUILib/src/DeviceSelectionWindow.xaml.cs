/*
 * Lets the user pick one ATA device. AddChannel fills the list with HDDInfo rows, and the OK
 * button is enabled only while a row is selected. The OK click stores the chosen row for
 * SelectedHDD and SelectedDevice and closes the dialog with a true result.
 */
using ATADevices;
using System.Windows;
using System.Windows.Controls;
using GUILib;

namespace GUILib
{
    public partial class DeviceSelectionWindow : Window
    {
        HDDInfo __SelectedHdd; 

        public DeviceSelectionWindow()
        {
            InitializeComponent();
        }

        public HDDInfo SelectedHDD
        {
            get { return __SelectedHdd; }
        }

        public ATADevice SelectedDevice 
        {
            get { return __SelectedHdd.Device; }
        }

        public void OnLoad(object sender, RoutedEventArgs e)
        {
            this.Activate();
        }
        
        public void SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (ListView.SelectedItem == null)
            {
                btnOk.IsEnabled = false;
                return;
            }

            btnOk.IsEnabled = true;
        }

        public void SelectDriveClick(object sender, RoutedEventArgs e)
        {
            if (ListView.SelectedItem != null)
            {
                DialogResult = true;
                __SelectedHdd = (HDDInfo)ListView.SelectedItem; 
            }
        }

        /// <summary>
        /// Reads exactly indices 0 and 1 of channel.Devices, so the channel must expose at least
        /// two devices; each call appends two rows.
        /// </summary>
        public void AddChannel(ATAChannel channel)
        {
            // ADD CHANNEL 
            for (int i = 0; i < 2; i++)
            {
                ListView.Items.Add(new HDDInfo(channel.Devices[i])); 
            }
        }
    }
}
