using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using Common;
using UserControl = System.Windows.Controls.UserControl;

namespace GUILib.Dialogs.FileDialogs
{
    /// <summary>
    /// A UI for selecting a file to open
    /// </summary>
    public class TorvirixOldOpenFileDialog : IOpenFileDialog
    {
        #region Private Data Members

        /// <summary>
        /// The Wrapped System.Windows.Forms.OpenFileDialog
        /// </summary>
        private readonly OpenFileDialog __Dialog = new OpenFileDialog();

        #endregion // Private Data Members

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TorvirixOldOpenFileDialog class.
        /// </summary>
        public TorvirixOldOpenFileDialog()
        {
            __Dialog = new OpenFileDialog();
            // This lets Windows Forms use the newer Explorer-style dialog where the system
            // supports it, instead of the old style.
            __Dialog.AutoUpgradeEnabled = true;
        }

        #endregion // Constructor

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether to automatically add an
        /// extension to the file name or not.
        /// </summary>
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

        /// <summary>
        /// Gets or sets a value indicating whether the file must exist or not.
        /// </summary>
        public bool CheckFileExists
        {
            get
            {
                // When true, confirming a name that does not exist shows a warning and the dialog
                // stays open.
                return __Dialog.CheckFileExists;
            }

            set
            {
                __Dialog.CheckFileExists = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the directory must exist
        /// or not.
        /// </summary>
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

        /// <summary>
        /// Gets or sets a value indicating whether names should be verified 
        /// before being returned.
        /// </summary>
        public bool ValidateNames
        {
            get
            {
                return __Dialog.ValidateNames;
            }

            set
            {
                // When true, names with invalid path characters are rejected before the dialog
                // closes.
                __Dialog.ValidateNames = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether multiple files may be
        /// selected in the dialog.
        /// </summary>
        public bool Multiselect
        {
            get
            {
                return __Dialog.Multiselect;
            }

            set
            {
                // When false, the user can pick only one file, so FileNames has at most one entry.
                __Dialog.Multiselect = value;
            }
        }

        /// <summary>
        /// Gets or sets the initial directory on dialog display.
        /// </summary>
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

        /// <summary>
        /// Gets or sets the full path of the selected file.
        /// </summary>
        public string FileName
        {
            get
            {
                // When several files are selected, this is the first of them.
                return __Dialog.FileName;
            }

            set
            {
                __Dialog.FileName = value;
            }
        }

        /// <summary>
        /// Gets an array of full paths for every selected file.
        /// </summary>
        public string[] FileNames
        {
            get
            {
                // This holds one full path per selected file, and an empty array when nothing was
                // chosen.
                return __Dialog.FileNames;
            }
        }

        /// <summary>
        /// Gets or sets the default extension.
        /// </summary>
        public string DefaultExt
        {
            get
            {
                return __Dialog.DefaultExt;
            }

            set
            {
                // This is used only when AddExtension is true and the typed name has no extension,
                // for example "txt" turns "report" into "report.txt".
                __Dialog.DefaultExt = value;
            }
        }

        /// <summary>
        /// Gets or sets the filter specifier.
        /// </summary>
        public string Filter
        {
            get
            {
                return __Dialog.Filter;
            }

            set
            {
                // The filter is made of description and pattern pairs separated by '|', for
                // example "Text files|*.txt|All files|*.*". A string with an odd number of parts
                // is rejected by Windows Forms.
                __Dialog.Filter = value;
            }
        }

        /// <summary>
        /// Gets or sets the title for the dialog.
        /// </summary>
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

        /// <summary>
        /// Gets or sets tag information.
        /// </summary>
        public object Tag
        {
            get
            {
                return __Dialog.Tag;
            }

            set
            {
                // The dialog never reads Tag. It only carries caller data along with the instance.
                __Dialog.Tag = value;
            }
        }

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// A string representation of this instance.
        /// </summary>
        /// <returns>The requested string.</returns>
        public override string ToString()
        {
            return __Dialog.ToString();
        }

        /// <summary>
        /// Adds the specified file ok handler.
        /// This functions subscribes to the file ok event.
        /// </summary>
        /// <param name="fileOk">The file ok handler.</param>
        public void AddFileOkHandler(CancelEventHandler fileOk)
        {
            // A null handler is refused.
            Check.NotNull(fileOk, nameof(fileOk));
            // The handler runs when the user confirms. Setting e.Cancel to true keeps the dialog
            // open. Handlers are never removed here, so adding the same one twice makes it run
            // twice.
            __Dialog.FileOk += fileOk;
        }

        /// <summary>
        /// Reset the properties to their default values.
        /// </summary>
        public void Reset()
        {
            // This restores the option properties to their Windows Forms defaults. Subscribed
            // FileOk handlers are not removed.
            __Dialog.Reset();
        }

        /// <summary>
        /// Shows the dialog.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <returns><c>true</c> if successful otherwise false.</returns>
        public bool ShowDialog(Window owner)
        {
            Check.NotNull(owner, nameof(owner));
            // A Windows Forms dialog needs an IWin32Window owner, so the WPF window is wrapped to
            // make the dialog modal to it.
            return __Dialog.ShowDialog(new WindowWrapper(owner)) == DialogResult.OK;
        }

        #endregion // Public Methods
    }
}
