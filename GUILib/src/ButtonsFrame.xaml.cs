/*
 * A WPF user control that shows ATA device status as bindable boolean flags. Each flag maps to a
 * status or error bit, and there is also a PhyLink flag with its visibility. The control sets
 * itself as its own DataContext, so the XAML bindings read these properties directly. Callers push
 * a whole ATAStatus through UpdateButtons, or set single flags through UpdatePhyLink and
 * UpdateBusy. Each setter raises PropertyChanged only when the value actually differs.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using ATADevices;

namespace GUILib
{
	/// <summary>
	/// Interaction logic for ButtonsFrame.xaml
	/// </summary>
	public sealed partial class ButtonsFrame : UserControl, INotifyPropertyChanged
	{
		public ButtonsFrame()
		{
			InitializeComponent();
			// Binding to itself lets XAML paths name the properties below with no separate view
			// model; if outside code replaces DataContext, those bindings stop resolving.
			DataContext = this;
		}

		private bool __IsBusy;

		public bool IsBusy
		{
			get { return __IsBusy; }
			set
			{
				// This equality guard means setting the same value raises no event, so repeated
				// polling with an unchanged status causes no UI refresh; every setter below
				// follows the same pattern.
				if (__IsBusy == value) return;
				__IsBusy = value;
				OnPropertyChanged();
			}
		}

		private bool __IsAbrt;

		public bool IsAbrt
		{
			get { return __IsAbrt; }
			set
			{
				if (__IsAbrt == value) return;
				__IsAbrt = value;
				OnPropertyChanged();
			}
		}

		private bool __IsAmnf;

		public bool IsAmnf
		{
			get { return __IsAmnf; }
			set
			{
				if (__IsAmnf == value) return;
				__IsAmnf = value;
				OnPropertyChanged();
			}
		}

		private bool __IsBbk;

		public bool IsBbk
		{
			get { return __IsBbk; }
			set
			{
				if (__IsBbk == value) return;
				__IsBbk = value;
				OnPropertyChanged();
			}
		}

		private bool __IsIdnf;

		public bool IsIdnf
		{
			get { return __IsIdnf; }
			set
			{
				if (__IsIdnf == value) return;
				__IsIdnf = value;
				OnPropertyChanged();
			}
		}

		private bool __IsErr;

		public bool IsErr
		{
			get { return __IsErr; }
			set
			{
				if (__IsErr == value) return;
				__IsErr = value;
				OnPropertyChanged();
			}
		}

		private bool __IsTonf;

		public bool IsTonf
		{
			get { return __IsTonf; }
			set
			{
				if (__IsTonf == value) return;
				__IsTonf = value;
				OnPropertyChanged();
			}
		}

		private bool __IsUnc;

		public bool IsUnc
		{
			get { return __IsUnc; }
			set
			{
				if (__IsUnc == value) return;
				__IsUnc = value;
				OnPropertyChanged();
			}
		}

		private bool __IsCorr;

		public bool IsCorr
		{
			get { return __IsCorr; }
			set
			{
				if (__IsCorr == value) return;
				__IsCorr = value;
				OnPropertyChanged();
			}
		}

		private bool __IsDreq;

		public bool IsDreq
		{
			get { return __IsDreq; }
			set
			{
				if (__IsDreq == value) return;
				__IsDreq = value;
				OnPropertyChanged();
			}
		}

		private bool __IsDrsc;

		public bool IsDrsc
		{
			get { return __IsDrsc; }
			set
			{
				if (__IsDrsc == value) return;
				__IsDrsc = value;
				OnPropertyChanged();
			}
		}

		private bool __IsIndx;

		public bool IsIndx
		{
			get { return __IsIndx; }
			set
			{
				if (__IsIndx == value) return;
				__IsIndx = value;
				OnPropertyChanged();
			}
		}

		private bool __IsDrdy;

		public bool IsDrdy
		{
			get { return __IsDrdy; }
			set
			{
				if (__IsDrdy == value) return;
				__IsDrdy = value;
				OnPropertyChanged();
			}
		}

		private bool __IsFault;

		public bool IsFault
		{
			get { return __IsFault; }
			set
			{
				if (__IsFault == value) return;
				__IsFault = value;
				OnPropertyChanged();
			}
		}

		private bool __IsPhyLink;

		public bool IsPhyLink
		{
			get { return __IsPhyLink; }
			set
			{
				if (__IsPhyLink == value) return;
				__IsPhyLink = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Until set, this holds Visibility.Visible, the enum's zero value; no method in this class
		/// assigns it.
		/// </summary>
		private Visibility __PhyLinkVisibility;

		public Visibility PhyLinkVisibility
		{
			get { return __PhyLinkVisibility; }
			set
			{
				if (__PhyLinkVisibility == value) return;
				__PhyLinkVisibility = value;
				OnPropertyChanged();
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// CallerMemberName fills in the calling property's name, so setters pass nothing; a call
		/// from outside a property setter would need the name given explicitly.
		/// </summary>
		private void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			// Copying the delegate to a local before the null check keeps a handler removed on
			// another thread between check and call from causing a null reference.
			var handler = this.PropertyChanged;
			if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Copies fourteen status bits, each through its setter, so only flags that changed since
		/// the last status notify the UI; IsPhyLink and PhyLinkVisibility are left untouched.
		/// </summary>
		public void UpdateButtons(ATAStatus status)
		{
			IsBusy = status.Busy;
			IsAbrt = status.Erabrt;
			IsAmnf = status.Eramnf;
			IsBbk = status.Erbbk;
			IsIdnf = status.Eridnf;
			IsErr = status.Error;
			IsTonf = status.Ert0Nf;
			IsUnc = status.Erunc;
			IsCorr = status.Corr;
			IsDreq = status.Dreq;
			IsDrsc = status.Drsc;
			IsIndx = status.Index;
			IsDrdy = status.ReadyBit;
			IsFault = status.Fault;
		}

		public void UpdatePhyLink(Boolean isOn)
		{
			IsPhyLink = isOn;
		}

		/// <summary>
		/// Sets busy on its own; the next UpdateButtons call overwrites it with status.Busy.
		/// </summary>
		public void UpdateBusy(Boolean isOn)
		{
			IsBusy = isOn;
		}
	}
}
