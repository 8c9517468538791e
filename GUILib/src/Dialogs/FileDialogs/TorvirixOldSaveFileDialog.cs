using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Common;
using UserControl = System.Windows.Controls.UserControl;

namespace GUILib.Dialogs.FileDialogs
{
    /// <summary>
    /// A UI for selecting a file to save to
    /// </summary>
    public class TorvirixOldSaveFileDialog : ISaveFileDialog
    {
        #region Private Data Members

        /// <summary>
        /// The Wrapped System.Windows.Forms.SaveFileDialog
        /// </summary>
        private readonly SaveFileDialog __Dialog;

        #endregion // Private Data Members

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the TorvirixOldSaveFileDialog class.
        /// </summary>
        public TorvirixOldSaveFileDialog()
        {
            __Dialog = new SaveFileDialog();
            // This lets Windows Forms use the newer Explorer-style dialog where available, instead
            // of the old style.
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
                return __Dialog.CheckFileExists;
            }

            set
            {
                // For saving this is normally false. When true, only a file that already exists
                // can be chosen.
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
        /// Gets or sets a value indicating whether to prompt for overwrite
        /// if the file already exists.
        /// </summary>
        public bool OverwritePrompt
        {
            get
            {
                return __Dialog.OverwritePrompt;
            }

            set
            {
                // When true, choosing an existing file asks the user to confirm replacing it
                // before the dialog closes.
                __Dialog.OverwritePrompt = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to prompt for create if 
        /// file does not exist.
        /// </summary>
        public bool CreatePrompt
        {
            get
            {
                return __Dialog.CreatePrompt;
            }

            set
            {
                // When true, choosing a file that does not yet exist asks the user to confirm
                // creating it.
                __Dialog.CreatePrompt = value;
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
                // A save dialog has no multi-selection, so after confirmation this holds the
                // single chosen path.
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
                // for example "xml" turns "data" into "data.xml".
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
                // example "XML files|*.xml|All files|*.*".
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
        /// Shows the dialog.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <returns><c>true</c> if successful otherwise false.</returns>
        public bool ShowDialog(Window owner)
        {
            Check.NotNull(owner, nameof(owner));
            // The WPF window is wrapped as an IWin32Window so the Windows Forms dialog is modal to
            // it.
            return __Dialog.ShowDialog(new WindowWrapper(owner)) == DialogResult.OK;
        }

        /// <summary>
        /// Adds the specified file ok handler.
        /// This functions subscribes to the file ok event.
        /// </summary>
        /// <param name="fileOk">The file ok handler.</param>
        public void AddFileOkHandler(CancelEventHandler fileOk)
        {
            Check.NotNull(fileOk, nameof(fileOk));
            // The handler runs on confirmation and can keep the dialog open by setting e.Cancel.
            // Handlers are never removed.
            __Dialog.FileOk += fileOk;
        }

        /// <summary>
        /// Reset the properties to their default values.
        /// </summary>
        public void Reset()
        {
            // Properties go back to their defaults. FileOk handlers stay subscribed.
            __Dialog.Reset();
        }

        /// <summary>
        /// Opens the file selected by the user with read/write permission.
        /// </summary>
        /// <returns>Stream linked to the selected file.</returns>
        public Stream OpenFile()
        {
            // Call this only after ShowDialog returned true. The file is created, or truncated if
            // it exists, and the caller must dispose the stream.
            return __Dialog.OpenFile();
        }

        #endregion // Public Methods
    }
}
