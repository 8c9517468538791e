/*
 * Filters entities by whether their hash value equals the hash of any file the user picked. Files
 * come from an open-file dialog and are hashed through the supplied function for the control's
 * hash type. Each one is kept as an ExistingFile row in Files, which stores hashes per type and
 * shows the one for that type. Prepare must run before IsMatch, because it decodes the shown
 * hashes of the rows into the byte arrays IsMatch compares against. ExportData and ImportData turn
 * the rows, with all their per-type hashes, into text and back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Common.Hashing;
using Common.Hashing.HashStorage;
using GUILib.Controls.EntityMatching.Enums;
using GUILib.Dialogs.FileDialogs;


namespace GUILib.Controls.EntityMatching.UI
{
    public partial class ExistingFilesFilter : FilterUserControl, INotifyPropertyChanged
    {
        #region Members

        private readonly Func<List<string>, HashType, List<Tuple<string, string>>> __CalcHashFunc;
        private readonly HashType __HashType;
        private readonly ObservableCollection<ExistingFile> __Files;
        /// <summary>
        /// Filled only by Prepare; byte[] keys compare by reference, so IsMatch scans the entries
        /// and compares bytes itself.
        /// </summary>
        private readonly Dictionary<byte[], ExistingFile> __Hashs;
        private bool __IsEmpty;
        /// <summary>
        /// Separators of the export text: fields within a record, records, hash entries of one
        /// file, and type from hash inside one entry.
        /// </summary>
        private const string FILDS_INDENT = "|";
        private const string RECORDS_INDENT = "\n";
        private const string HASH_INDENT = "*";
        private const string HASH_RECORD_INDENT = "?";

        #endregion
        #region Properties

        [Bindable(true)]
        public ObservableCollection<ExistingFile> Files
        {
            get
            {
                return __Files;
            }
        }

        public bool IsEmpty
        {
            get
            {
                return __IsEmpty;
            }
            set
            {
                __IsEmpty = value;
                OnPropertyChanged("IsEmpty");
            }
        }
        
        #endregion

        public ExistingFilesFilter(Window owner, bool showImportFiles, Func<List<string>, HashType, List<Tuple<string, string>>> calcHashFunc, HashType hashType) : base(owner, FilterType.ExistingFiles)
        {
            __CalcHashFunc = calcHashFunc ?? throw new ArgumentNullException(nameof(calcHashFunc));
            __HashType = hashType;
            __Files = new ObservableCollection<ExistingFile>();
            __Hashs = new Dictionary<byte[], ExistingFile>();
            InitializeComponent();
            DataContext = this;
            DataGridFiles.ItemsSource = Files;
            UpdateListViewVisibility();
            // Opens the file dialog right away so the user can pick files while the control is
            // being set up.
            if (showImportFiles)
            {
                Hyperlink_OnClick(null, null);
            }
        }

        private void AddFile(string path, HashType hashType, string hash)
        {
            // Rows are keyed by path, so picking the same file again only replaces its hash for
            // this type.
            var existing = __Files.FirstOrDefault((e) => e.Path == path);
            if (existing == null)
            {
                existing = new ExistingFile(path, hashType, hash, this);
                __Files.Add(existing);
            } else
            {
                existing.SetHash(hashType, hash);
            }
            // Shows the hash for the type just added, even if it differs from the control's type;
            // ImportData switches the rows back afterwards.
            existing.SetCurrentHashType(hashType);

            UpdateListViewVisibility();
        }

        public void RemoveFile(ExistingFile file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            __Files.Remove(file);

            UpdateListViewVisibility();
        }

        private void UpdateListViewVisibility()
        {
            IsEmpty = __Files.Count == 0;
        }

        private void ExistingFilesFilter_Loaded(object sender, RoutedEventArgs e)
        {
            DataGridFiles.ItemsSource = Files;

            UpdateListViewVisibility();
            // The file dialog also opens each time the control loads.
            Hyperlink_OnClick(null, null);
        }

        #region IFilter

        public override bool IsIgnored
        {
            get
            {
                // The filter has no effect while no row holds a non-empty hash for its current
                // type.
                return !__Files.Any((e) => e.IsEnable);
            }
        }

        public override void Prepare()
        {
            __Hashs.Clear();
            foreach(var file in __Files)
            {
                // Rows whose shown hash decodes to null are left out and cannot match.
                var findedHash = HashStorage.DecodeHexStatic(file.Hash);
                if (findedHash != null)
                {
                    __Hashs.Add(findedHash, file);
                }
            }
        }

        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // Entities without a value, or with one that does not decode, never match.
            var value = entity.GetValue(Type) as string;
            if (String.IsNullOrEmpty(value))
            {
                return false;
            }

            var entityHash = HashStorage.DecodeHexStatic(value);
            if (entityHash == null)
            {
                return false;
            }

            foreach(var pair in __Hashs)
            {
                var key = pair.Key;
                // Keys of a different length are skipped before the byte loop; the first key that
                // is equal byte for byte ends the scan with true.
                if (key.Length != entityHash.Length)
                {
                    continue;
                }

                var bytesEqual = true;
                for (var i = 0 ; i < key.Length ; i++)
                {
                    if (entityHash[i] != key[i])
                    {
                        bytesEqual = false;
                        break;
                    }
                }

                if (bytesEqual)
                {
                    return true;
                }
            }

            return false;
        }

        public override string ExportData()
        {
            if (Files.Count == 0)
            {
                return String.Empty;
            }
            var builder = new StringBuilder();
            foreach (var file in Files)
            {
                // For path a.txt with hash ab under a type whose value is 1 and cd under type 2,
                // this gives 1?ab*2?cd, and the record written is a.txt|1?ab*2?cd followed by a
                // newline.
                var hashItems = String.Join(HASH_INDENT, file.Hashs.Select((e) => ((int)e.Key).ToString() + HASH_RECORD_INDENT + e.Value));
                builder.Append(String.Join(FILDS_INDENT, new[] { file.Path, hashItems }) +  RECORDS_INDENT);
            }

            return builder.ToString();
        }

        public override bool ImportData(string data)
        {
            // Splitting on the newline leaves an empty last row after the final record; the field
            // count check skips it, along with any row that does not split into exactly path and
            // hashes.
            foreach (var row in data.Split(RECORDS_INDENT.ToCharArray()))
            {
                var rowSplit = row.Split(FILDS_INDENT.ToCharArray());
                if (rowSplit.Length != 2)
                {
                    continue;
                }

                var hashSplit = rowSplit[1].Split(HASH_INDENT.ToArray());
                foreach (var hash in hashSplit)
                {
                    var hashRowSplit = hash.Split(HASH_RECORD_INDENT.ToArray());
                    // Entries without exactly one separator or with a non-numeric type are
                    // skipped; each valid one is merged into the row for its path.
                    if (hashRowSplit.Length != 2 || !Int32.TryParse(hashRowSplit[0], out var type))
                    {
                        continue;
                    }
                    
                    AddFile(rowSplit[0], (HashType)type, hashRowSplit[1]);
                }
            }

            // AddFile left each row showing the last imported type, so every row is switched back
            // to the control's type, which disables rows that lack a hash for it.
            foreach (var file in __Files)
            {
                file.SetCurrentHashType(__HashType);
            }
            // Rows that were present before the import count too, not only those read from data.
            return __Files.Count > 0;
        }
        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
        {
            var dlg = new TorvirixOpenFileDialog
            {
                Multiselect = true
            };
            var result = dlg.ShowDialog(Owner);
            // A cancelled dialog or an empty selection leaves the rows unchanged.
            if (!result)
            {
                return;
            }

            if (dlg.FileNames.Length == 0)
            {
                return;
            }

            CalculateHash(dlg.FileNames.ToList());
        }

        private void RecalculateHash_Click(object sender, RoutedEventArgs e)
        {
            // Every path already has a row, so AddFile only clears the hash for this type and does
            // not change the collection being enumerated; rows stay disabled until a new hash
            // arrives.
            foreach (var file in __Files)
            {
                AddFile(file.Path, __HashType, String.Empty);
            }

            CalculateHash(__Files.Select((f) => f.Path).ToList());
        }

        private void CalculateHash(List<string> paths)
        {
            // Each tuple pairs a path with its hash; rows whose path the function leaves out keep
            // the hash they already had.
            var results = __CalcHashFunc(paths, __HashType);
            foreach (var pair in results)
            {
                AddFile(pair.Item1, __HashType, pair.Item2);
            }
            DataGridFiles.InvalidateVisual();
        }

        /// <summary>
        /// Both shortcuts are detected on key release and only while the left Ctrl key is held.
        /// </summary>
        private void DataGridFiles_OnKeyUp(object sender, KeyEventArgs e)
        {
            //выделить все
            if (e.Key == Key.A && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                DataGridFiles.SelectAllCells();
            }
            //копирование
            if (e.Key == Key.C && Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                FillKeyBoardSelectedItems();
                e.Handled = true;
            }
        }

        private void FillKeyBoardSelectedItems()
        {
            // Copies the selected rows as one path;hash line each, using the shown hash; with
            // nothing selected the clipboard gets empty text.
            var selectedItems = ((System.Windows.Controls.Primitives.MultiSelector)DataGridFiles).SelectedItems.OfType<ExistingFile>().ToList();
            if (selectedItems.Count == 0)
            {
                Clipboard.SetText("");
                return;
            }
            Clipboard.SetText(string.Join(Environment.NewLine, selectedItems.Select(e => e.Path + ";" + e.Hash)));
        }
    }
}
