namespace GUILib.Dialogs
{
    /// <summary>
    /// The open file dialogs: the WPF (TorvirixOpenFileDialog) and WinForms (TorvirixOldOpenFileDialog)
    /// wrappers. No caller uses a dialog through this interface, so it names no member.
    /// </summary>
    public interface IOpenFileDialog
    {
    }

    /// <summary>
    /// The save file dialogs: TorvirixSaveFileDialog (WPF) and TorvirixOldSaveFileDialog (WinForms).
    /// No caller uses a dialog through this interface, so it names no member.
    /// </summary>
    public interface ISaveFileDialog
    {
    }

    /// <summary>
    /// The folder dialog, TorvirixFolderBrowseDialog.
    /// </summary>
    public interface IFolderBrowseDialog
    {
        string Description { get; set; }

        string SelectedPath { get; }

        string InitialDirectory { get; set; }

        bool Multiselect { get; set; }

        bool ShowDialog(System.Windows.Window owner);

        void Reset();
    }
}
