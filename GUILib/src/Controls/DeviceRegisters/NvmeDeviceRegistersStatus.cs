/*
 * Bindable view-model for an NVMe status snapshot: the PHY, RDY and CFS flags, the power state and
 * temperature as display text, and two temperature alarm flags. Update copies the flags and
 * formats the text from the snapshot. It then derives the alarm flags from the caller's
 * thresholds. Each setter raises PropertyChanged only when its value changes.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using ATADevices.Nvme;

namespace GUILib.Controls.DeviceRegisters
{
    public class NvmeDeviceRegistersStatus : System.ComponentModel.INotifyPropertyChanged
    {
        // fields
        private bool   __PHY                = false;        //PCI Express physical subsystem status ( 0 = Assert,   1 = Deassert )
        private bool   __RDY                = false;        //is processing ( 0 = Assert,   1 = Deassert )
        private bool   __CFS                = false;        //something is wrong ( 0 = Deassert,   1 = Assert )
        private string? __APS;                              //Advanced power setting
        private string? __Temperature;                      //drive temperature (in °C)

        private bool   __WarningTemperature    = false;     //warning status of drive temperature
        private bool   __CriticalTemperature    = false;    //critical status of drive temperature

        // INotifyPropertyChanged interface
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;


        // properties
        public bool IsPhyLink
        {
            // Exposed as IsPhyLink although the backing field is __PHY. Update reads this property
            // back to choose the text for APS and Temperature.
            get { return this.__PHY; }
            set
            {
                if (this.__PHY == value) return;
                this.__PHY = value;
                this.OnPropertyChanged("IsPhyLink");
            }
        }

        public bool RDY
        {
            get
            {
                return this.__RDY;
            }
            set
            {
                if (this.__RDY == value) return;
                this.__RDY = value;
                this.OnPropertyChanged("RDY");
            }
        }

        public bool CFS
        {
            get
            {
                return this.__CFS;
            }
            set
            {
                if (this.__CFS == value) return;
                this.__CFS = value;
                this.OnPropertyChanged("CFS");
            }
        }

        public string? APS
        {
            get
            {
                return this.__APS;
            }
            set
            {
                // String == compares text, so assigning an equal string, such as a second "-",
                // raises no notification.
                if (this.__APS == value) return;
                this.__APS = value;
                this.OnPropertyChanged("APS");
            }
        }

        public string? Temperature
        {
            get
            {
                return this.__Temperature;
            }
            set
            {
                if (this.__Temperature == value) return;
                this.__Temperature = value;
                this.OnPropertyChanged("Temperature");
            }
        }

        public bool WarningTemperature
        {
            get
            {
                return this.__WarningTemperature;
            }
            set
            {
                if (this.__WarningTemperature == value) return;
                this.__WarningTemperature = value;
                this.OnPropertyChanged("WarningTemperature");
            }
        }

        public bool CriticalTemperature
        {
            get
            {
                return this.__CriticalTemperature;
            }
            set
            {
                if (this.__CriticalTemperature == value) return;
                this.__CriticalTemperature = value;
                this.OnPropertyChanged("CriticalTemperature");
            }
        }



        // functions
        private void OnPropertyChanged([CallerMemberName] string? propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Flags are copied first because the text branch below reads IsPhyLink after it has been
        /// set from status.PHY.
        /// </summary>
        public void Update(NvmeStatus status, byte warningTemperature, byte criticalTemperature)
        {
            this.IsPhyLink = status.PHY;
            this.RDY       = status.RDY;
            this.CFS       = status.CFS;

            // Both text properties start null and only receive text on the first Update: numeric
            // while the link is up, "-" otherwise.
            if (this.IsPhyLink == true)
            {
                this.APS         = status.APS.ToString();
                this.Temperature = status.Temperature.ToString();
            }
            else
            {
                this.APS         = "-";
                this.Temperature = "-";
            }

            // Critical is checked before warning, so at most one flag is set, and a threshold of 0
            // turns that level off. Example with warning 70 and critical 80: a reading of 75 sets
            // only WarningTemperature, 85 sets only CriticalTemperature, and 60 clears both. The
            // flags use the raw reading even when the text shows "-".
            if ((status.Temperature >= criticalTemperature) && (criticalTemperature > 0))
            {
                this.CriticalTemperature = true;
                this.WarningTemperature  = false;
            }
            else if ((status.Temperature >= warningTemperature) && (warningTemperature > 0))
            {
                this.CriticalTemperature = false;
                this.WarningTemperature  = true;
            }
            else
            {
                this.CriticalTemperature = false;
                this.WarningTemperature  = false;
            }

        }


    }
}
