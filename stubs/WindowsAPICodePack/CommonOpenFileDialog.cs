// Stand-in for CommonOpenFileDialog of WindowsAPICodePack, which no registry serves: only the
// members TorvirixFolderBrowseDialog calls. It picks one folder, handing on to Windows Forms'
// FolderBrowserDialog, which shows the Title as its description.
using System;
using System.Windows;
using System.Windows.Forms;
using GUILib.Dialogs.FileDialogs;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog __Dialog = new FolderBrowserDialog();

        public bool IsFolderPicker { get; set; }

        public bool Multiselect { get; set; }

        public string InitialDirectory { get; set; }

        public string FileName { get; private set; }

        public string Title
        {
            get { return __Dialog.Description; }
            set { __Dialog.Description = value; }
        }

        public CommonFileDialogResult ShowDialog(Window owner)
        {
            __Dialog.SelectedPath = InitialDirectory;
            if (__Dialog.ShowDialog(new WindowWrapper(owner)) != DialogResult.OK)
                return CommonFileDialogResult.Cancel;
            FileName = __Dialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        public void ResetUserSelections()
        {
            FileName = null;
        }

        public void Dispose()
        {
            __Dialog.Dispose();
        }
    }
}
