/*
 * Adapts the WPF Microsoft.Win32.OpenFileDialog to the IOpenFileDialog interface, so callers can
 * configure, show and read back an open-file dialog without touching the platform type. Every
 * property reads or writes the single dialog instance held in __Dialog. Settings made before
 * ShowDialog therefore carry into the shown dialog, and FileName and FileNames read after it
 * returns true hold the user's choice. ShowDialog first rewrites InitialDirectory through
 * UIHelper, then shows the dialog modally over the given owner.
 */
using Common;
using Microsoft.Win32;
using UserControl = System.Windows.Controls.UserControl;

namespace GUILib.Dialogs.FileDialogs
{
    /// <inheritdoc/>
    public class TorvirixOpenFileDialog : IOpenFileDialog
    {
        #region Interface Properties

        /// <inheritdoc/>
        public bool AddExtension
        {
            get
            {
                return __Dialog.AddExtension;
            }

            set
            {
                __Dialog.AddExtension = value;
            }
        }

        /// <inheritdoc/>
        public bool CheckFileExists
        {
            get
            {
                return __Dialog.CheckFileExists;
            }

            set
            {
                __Dialog.CheckFileExists = value;
            }
        }

        /// <inheritdoc/>
        public bool CheckPathExists
        {
            get
            {
                return __Dialog.CheckPathExists;
            }

            set
            {
                __Dialog.CheckPathExists = value;
            }
        }

        /// <inheritdoc/>
        public bool ValidateNames
        {
            get
            {
                return __Dialog.ValidateNames;
            }

            set
            {
                __Dialog.ValidateNames = value;
            }
        }

        /// <inheritdoc/>
        public bool Multiselect
        {
            get
            {
                return __Dialog.Multiselect;
            }

            set
            {
                __Dialog.Multiselect = value;
            }
        }

        /// <inheritdoc/>
        public string InitialDirectory
        {
            get
            {
                return __Dialog.InitialDirectory;
            }

            set
            {
                __Dialog.InitialDirectory = value;
            }
        }

        /// <inheritdoc/>
        public string FileName
        {
            get
            {
                // Set before ShowDialog, this seeds the dialog; read after ShowDialog returns
                // true, it gives the chosen path.
                return __Dialog.FileName;
            }

            set
            {
                __Dialog.FileName = value;
            }
        }

        /// <inheritdoc/>
        public string[] FileNames
        {
            get
            {
                return __Dialog.FileNames;
            }
        }

        /// <inheritdoc/>
        public string DefaultExt
        {
            get
            {
                return __Dialog.DefaultExt;
            }

            set
            {
                __Dialog.DefaultExt = value;
            }
        }

        /// <inheritdoc/>
        public string Filter
        {
            get
            {
                return __Dialog.Filter;
            }

            set
            {
                __Dialog.Filter = value;
            }
        }

        /// <inheritdoc/>
        public int FilterIndex
        {
            get
            {
                return __Dialog.FilterIndex;
            }

            set
            {
                // FilterIndex is one-based on the platform dialog: with Filter
                // "Text|*.txt|All|*.*", a value of 2 selects the All entry.
                __Dialog.FilterIndex = value;
            }
        }

        /// <inheritdoc/>
        public string Title
        {
            get
            {
                return __Dialog.Title;
            }

            set
            {
                __Dialog.Title = value;
            }
        }

        /// <inheritdoc/>
        public object Tag
        {
            get
            {
                return __Dialog.Tag;
            }

            set
            {
                __Dialog.Tag = value;
            }
        }

        #endregion // Interface Properties

        #region Public Methods

        /// <summary>
        /// A string representation of this instance.
        /// </summary>
        /// <returns>The requested string.</returns>
        public override string ToString()
        {
            return __Dialog.ToString();
        }

        /// <inheritdoc/>
        public bool ShowDialog(System.Windows.Window owner)
        {
            Check.NotNull(owner, nameof(owner));
            // This assignment goes through the InitialDirectory setter, so whatever path UIHelper
            // returns stays stored in the dialog after this call, not only for this one showing.
            InitialDirectory = UIHelper.GetValidPathIfEmpty(InitialDirectory);
            // The platform ShowDialog returns a nullable bool; comparing with true maps both false
            // and null to false, so only an accepted dialog yields true.
            return __Dialog.ShowDialog(owner) == true;
        }

        /// <inheritdoc/>
        public void AddFileOkHandler(System.ComponentModel.CancelEventHandler fileOk)
        {
            Check.NotNull(fileOk, nameof(fileOk));
            // Each call adds another subscriber to the platform FileOk event, and none are removed
            // here; a handler that sets Cancel on its event arguments keeps the dialog open.
            __Dialog.FileOk += fileOk;
        }

        /// <summary>
        /// Reset the properties to their default values.
        /// </summary>
        public void Reset()
        {
            // This resets the wrapped dialog's properties in place; the instance itself is kept,
            // since __Dialog is readonly.
            __Dialog.Reset();
        }

        #endregion // Public Methods

        #region Private Data Members

        /// <summary>
        /// The actual system dialog.
        /// </summary>
        private readonly OpenFileDialog __Dialog = new OpenFileDialog();

        #endregion // Private Data Members
    }
}
