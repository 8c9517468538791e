/*
 * View-model that mirrors the bits of an ATA status snapshot as bindable booleans, plus a
 * visibility for the physical link indicator. Update copies every bit from an ATAStatus in one
 * pass, while UpdateBusy changes only the busy flag between full updates. Every property setter
 * compares against the stored value and raises PropertyChanged only on a real change. A repeated
 * Update with the same status therefore produces no notifications.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using ATADevices;


namespace GUILib.Controls.DeviceRegisters
{
    public class DeviceRegistersStatus : System.ComponentModel.INotifyPropertyChanged
    {
        // fields
        private bool __IsBusy        = false;
        /// <summary>
        /// Each field backs the property of the same name without the underscores. All start false,
        /// so a new instance reports every bit clear until the first Update.
        /// </summary>
        private bool __IsAbrt        = false;
        private bool __IsAmnf        = false;
        private bool __IsBbk         = false;
        private bool __IsIdnf        = false;
        private bool __IsErr         = false;
        private bool __IsTonf        = false;
        private bool __IsUnc         = false;
        private bool __IsCorr        = false;
        private bool __IsDreq        = false;
        private bool __IsDrsc        = false;
        private bool __IsIndx        = false;
        private bool __IsDrdy        = false;
        private bool __IsFault       = false;
        private bool __IsPhyLink     = false;


        /// <summary>
        /// Not initialised, so it holds the first Visibility value, Visible, until Update first
        /// runs; an element bound to it would show before any status arrives.
        /// </summary>
        private System.Windows.Visibility __PhyLinkVisibility;


        // INotifyPropertyChanged interface
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;


        // properties
        public bool IsBusy
        {
            get
            {
                return __IsBusy;
            }
            set
            {
                // The equality check is what keeps unchanged values silent; every setter in this
                // class follows the same pattern.
                if (__IsBusy == value) return;
                __IsBusy = value;
                // The name is passed as a literal, so it must stay equal to the property name or
                // bindings will not refresh.
                this.OnPropertyChanged("IsBusy");
            }
        }

        public bool IsAbrt
        {
            get
            {
                return __IsAbrt;
            }
            set
            {
                if (__IsAbrt == value) return;
                __IsAbrt = value;
                this.OnPropertyChanged("IsAbrt");
            }
        }

        public bool IsAmnf
        {
            get
            {
                return __IsAmnf;
            }
            set
            {
                if (__IsAmnf == value) return;
                __IsAmnf = value;
                this.OnPropertyChanged("IsAmnf");
            }
        }

        public bool IsBbk
        {
            get
            {
                return __IsBbk;
            }
            set
            {
                if (__IsBbk == value) return;
                __IsBbk = value;
                this.OnPropertyChanged("IsBbk");
            }
        }

        public bool IsIdnf
        {
            get
            {
                return __IsIdnf;
            }
            set
            {
                if (__IsIdnf == value) return;
                __IsIdnf = value;
                this.OnPropertyChanged("IsIdnf");
            }
        }

        public bool IsErr
        {
            get
            {
                return __IsErr;
            }
            set
            {
                if (__IsErr == value) return;
                __IsErr = value;
                this.OnPropertyChanged("IsErr");
            }
        }

        public bool IsTonf
        {
            get
            {
                return __IsTonf;
            }
            set
            {
                if (__IsTonf == value) return;
                __IsTonf = value;
                this.OnPropertyChanged("IsTonf");
            }
        }

        public bool IsUnc
        {
            get
            {
                return __IsUnc;
            }
            set
            {
                if (__IsUnc == value) return;
                __IsUnc = value;
                this.OnPropertyChanged("IsUnc");
            }
        }

        public bool IsCorr
        {
            get
            {
                return __IsCorr;
            }
            set
            {
                if (__IsCorr == value) return;
                __IsCorr = value;
                this.OnPropertyChanged("IsCorr");
            }
        }

        public bool IsDreq
        {
            get
            {
                return __IsDreq;
            }
            set
            {
                if (__IsDreq == value) return;
                __IsDreq = value;
                this.OnPropertyChanged("IsDreq");
            }
        }

        public bool IsDrsc
        {
            get
            {
                return __IsDrsc;
            }
            set
            {
                if (__IsDrsc == value) return;
                __IsDrsc = value;
                this.OnPropertyChanged("IsDrsc");
            }
        }

        public bool IsIndx
        {
            get
            {
                return __IsIndx;
            }
            set
            {
                if (__IsIndx == value) return;
                __IsIndx = value;
                this.OnPropertyChanged("IsIndx");
            }
        }

        public bool IsDrdy
        {
            get
            {
                return __IsDrdy;
            }
            set
            {
                if (__IsDrdy == value) return;
                __IsDrdy = value;
                this.OnPropertyChanged("IsDrdy");
            }
        }

        public bool IsFault
        {
            get
            {
                return __IsFault;
            }
            set
            {
                if (__IsFault == value) return;
                __IsFault = value;
                this.OnPropertyChanged("IsFault");
            }
        }

        /// <summary>
        /// Written only by Update, and only when a physical link is reported as available.
        /// </summary>
        public bool IsPhyLink
        {
            get
            {
                return __IsPhyLink;
            }
            set
            {
                if (__IsPhyLink == value) return;
                __IsPhyLink = value;
                this.OnPropertyChanged("IsPhyLink");
            }
        }


        public Visibility PhyLinkVisibility
        {
            get
            {
                return __PhyLinkVisibility;
            }
            set
            {
                if (__PhyLinkVisibility == value) return;
                __PhyLinkVisibility = value;
                this.OnPropertyChanged("PhyLinkVisibility");
            }
        }



        // functions
        private void OnPropertyChanged([CallerMemberName] string? propertyName = "")
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot turn into a null invocation.
            System.ComponentModel.PropertyChangedEventHandler? handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Each register bit is copied to its matching property, for example status.Error to IsErr
        /// and status.Erabrt to IsAbrt. Because setters skip equal values, only bits that differ
        /// from the last call raise notifications. The two flags work as a pair: isPhyLink is only
        /// used when isPhyLinkAvailable is true.
        /// </summary>
        public void Update(ATAStatus status, bool isPhyLinkAvailable, bool isPhyLink)
        {
            this.IsBusy  = status.Busy;
            this.IsAbrt  = status.Erabrt;
            this.IsAmnf  = status.Eramnf;
            this.IsBbk   = status.Erbbk;
            this.IsIdnf  = status.Eridnf;
            this.IsErr   = status.Error;
            this.IsTonf  = status.Ert0Nf;
            this.IsUnc   = status.Erunc;
            this.IsCorr  = status.Corr;
            this.IsDreq  = status.Dreq;
            this.IsDrsc  = status.Drsc;
            this.IsIndx  = status.Index;
            this.IsDrdy  = status.ReadyBit;
            this.IsFault = status.Fault;


            //PhyLink (only SCT)
            if (isPhyLinkAvailable)
            {
                this.PhyLinkVisibility  = Visibility.Visible;
                this.IsPhyLink = isPhyLink;
            }
            else
            {
                // IsPhyLink is not touched here, so it keeps its last value while the indicator is
                // hidden.
                this.PhyLinkVisibility  = Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Changes only IsBusy and leaves every other bit, and the link visibility, as the last
        /// Update left them.
        /// </summary>
        public void UpdateBusy(bool isBusy)
        {
            this.IsBusy = isBusy;
        }

    }
}
