/*
 * Holds one file chosen for hash matching: its path, one hash per hash type, and the hash
 * currently shown, which also decides whether the file takes part in matching. The owning
 * ExistingFilesFilter stores hashes with SetHash and then picks the shown one with
 * SetCurrentHashType. The remove command hands the item back to that filter to be taken out of its
 * list.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Common.Hashing;


namespace GUILib.Controls.EntityMatching.UI
{
    public class ExistingFile : INotifyPropertyChanged
    {
        #region Members

        private readonly string __Path;
        private readonly ExistingFilesFilter __ExistingFilesFilter;
        private string __Hash;
        private ICommand __RemoveCommand;
        private bool __IsEnable;

        #endregion

        #region Properties

        public string Path
        {
            get
            {
                return __Path;
            }
        }

        public string Hash
        {
            get
            {
                return __Hash;
            }
            set
            {
                __Hash = value;
                // An empty or null hash turns the file off, so a file with no hash for the current
                // type is left out of matching.
                IsEnable = !String.IsNullOrEmpty(__Hash);
                OnPropertyChanged("Hash");
            }
        }

        public bool IsEnable
        {
            get
            {
                return __IsEnable;
            }
            set
            {
                __IsEnable = value;
                OnPropertyChanged("IsEnable");
            }
        }

        public Dictionary<HashType, string> Hashs
        { get; set; }
        
        #endregion

        public ExistingFile(string path, HashType hashType, string hash, ExistingFilesFilter existingFilesFilter)
        {
            // Filled before Hash is set, so Hashs already holds the starting hash when the setter
            // runs.
            Hashs = new Dictionary<HashType, string>();
            Hashs[hashType] = hash;
            __Path = path;
            Hash = hash;
            __ExistingFilesFilter = existingFilesFilter ?? throw new ArgumentNullException(nameof(existingFilesFilter));
        }

        /// <summary>
        /// Only stores the hash; the shown Hash changes only when SetCurrentHashType is called
        /// afterwards.
        /// </summary>
        public void SetHash(HashType hashType, string hash)
        {
            Hashs[hashType] = hash;
        }

        public void SetCurrentHashType(HashType hashType)
        {
            // A type with no stored hash shows an empty string, which disables the file through
            // the Hash setter.
            Hash = Hashs.ContainsKey(hashType) ? Hashs[hashType] : String.Empty;
        }
        
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public void Remove_Method()
        {
            __ExistingFilesFilter.RemoveFile(this);
        }

        /// <summary>
        /// Created on first use; running it removes this item from the owning filter's Files.
        /// </summary>
        public ICommand RemoveCommand => __RemoveCommand ?? (__RemoveCommand = new CommandHandler(Remove_Method, true));
    }
}
