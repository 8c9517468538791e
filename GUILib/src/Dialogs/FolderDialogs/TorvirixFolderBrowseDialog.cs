using System;
using System.Windows;
using Common;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace GUILib.Dialogs.FolderDialogs
{
    /// <summary>
    /// A folder selection dialog built on the common Windows file dialog.
    /// </summary>
    public class TorvirixFolderBrowseDialog : IDisposable, IFolderBrowseDialog
    {
        private readonly CommonOpenFileDialog __Dialog;

        /// <summary>
        /// Initializes a new instance of the <see cref="TorvirixFolderBrowseDialog"/> class.
        /// </summary>
        public TorvirixFolderBrowseDialog()
        {
            __Dialog = new CommonOpenFileDialog();
            // Without this the common dialog picks files. Reset sets it again, so both places must
            // agree.
            __Dialog.IsFolderPicker = true;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            if (__Dialog != null)
                __Dialog.Dispose();
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description
        {
            // The description is shown as the dialog's title bar text, since this dialog has no
            // separate description area.
            get { return __Dialog.Title; }
            set { __Dialog.Title = value; }
        }

        /// <summary>
        /// Gets the selected path.
        /// </summary>
        public string SelectedPath
        {
            // With IsFolderPicker on, FileName holds the chosen folder's full path, not a file
            // path. Read it only after ShowDialog returned true.
            get { return __Dialog.FileName; }
        }

        /// <summary>
        /// Gets or sets the initial directory.
        /// </summary>
        public string InitialDirectory
        {
            get { return __Dialog.InitialDirectory; }
            set
            {
                __Dialog.InitialDirectory = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether multiselect.
        /// </summary>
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

        /// <summary>
        /// Shows the dialog.
        /// </summary>
        /// <param name="owner">The owner.</param>
        /// <returns><c>true</c> if successful otherwise false.</returns>
        public bool ShowDialog(Window owner)
        {
            // A null owner is refused before anything is shown. The dialog is modal to the given
            // WPF window.
            Check.NotNull(owner, nameof(owner));
            // Only Ok counts as confirmed. Cancel or any other result gives false.
            return __Dialog.ShowDialog(owner) == CommonFileDialogResult.Ok;
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset()
        {
            // This clears the user's previous choices but keeps the caller's settings.
            __Dialog.ResetUserSelections();
            // Set again so this instance still picks folders after a reset.
            __Dialog.IsFolderPicker = true;
        }
    }
}
