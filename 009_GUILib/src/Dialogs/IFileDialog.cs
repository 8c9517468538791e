using System.ComponentModel;
using System.Windows;

namespace GUILib.Dialogs
{
    /// <summary>
    /// What the open and save file dialogs share; the WPF (Torvirix*FileDialog) and WinForms
    /// (TorvirixOld*FileDialog) wrappers both implement it.
    /// </summary>
    public interface IFileDialog
    {
        bool AddExtension { get; set; }
        bool CheckFileExists { get; set; }
        bool CheckPathExists { get; set; }
        bool ValidateNames { get; set; }
        string InitialDirectory { get; set; }
        string FileName { get; set; }
        string[] FileNames { get; }
        string DefaultExt { get; set; }
        string Filter { get; set; }
        string Title { get; set; }
        object Tag { get; set; }

        /// <summary>
        /// True when the user confirmed a file.
        /// </summary>
        bool ShowDialog(Window owner);

        void AddFileOkHandler(CancelEventHandler fileOk);

        void Reset();
    }

    public interface IOpenFileDialog : IFileDialog
    {
        bool Multiselect { get; set; }
    }

    public interface ISaveFileDialog : IFileDialog
    {
        bool OverwritePrompt { get; set; }
        bool CreatePrompt { get; set; }

        System.IO.Stream OpenFile();
    }
}
