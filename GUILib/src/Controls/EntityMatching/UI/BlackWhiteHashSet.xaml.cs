/*
 * Filter that matches entities by their hash's standing in a hash storage, compared with a list
 * kind chosen in a combo box. The combo box is filled once, either when the control loads or when
 * ImportData runs first. Prepare turns the selected text back into a HashList value. IsMatch then
 * compares that value with the list the storage reports for the entity's hash.
 */
using Common.Hashing;
using Common.Hashing.HashStorage;
using Common.Hashing.HashStorage.Enums;
using GUILib.Extensions;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Interaction logic for BlackWhiteHashSet.xaml
    /// </summary>
    public partial class BlackWhiteHashSet : FilterUserControl
    {
        private readonly IHashStorage __HashStorage;
        private readonly HashType __Hashtype;

        private HashList __HashList;
        private bool __Loaded;

        public BlackWhiteHashSet(Window owner, IHashStorage hashStorage, HashType hashtype)
            : base(owner, Enums.FilterType.BlackWhiteHashSet)
        {
            __Loaded = false;
            __HashStorage = hashStorage ?? throw new ArgumentNullException(nameof(hashStorage));
            __Hashtype = hashtype;

            InitializeComponent();
        }

        public override bool IsIgnored { get { return false; } }

        public override void Prepare()
        {
            // Prepare must run after the combo box is filled and has a selection; the selected
            // display string is mapped back to its HashList value.
            __HashList = (ComboBoxHashSetType.SelectedItem as string).GetTypeByString();
        }

        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            string hash = entity.GetValue(Enums.FilterType.Hash) as string;
            if (string.IsNullOrEmpty(hash))
                return false;

            // Matches when the storage's answer for the hash equals the chosen list, so choosing
            // None matches hashes for which the storage answers None.
            return __HashList == __HashStorage.ContainsSync(hash, __Hashtype, false);
        }

        public override string ExportData()
        {
            return __HashList.ToString();
        }

        public override bool ImportData(string data)
        {
            if (!Enum.TryParse(data, out HashList hashlist))
                return false;

            __HashList = hashlist;
            // Fills the combo box first if the control has not loaded yet, so the index set below
            // refers to an existing item.
            BlackWhiteHashSet_OnLoaded(null, null);

            switch (hashlist)
            {
                case HashList.BlackList:
                    // Indexes follow the order in which BlackWhiteHashSet_OnLoaded adds the items:
                    // BlackList is 0, WhiteList is 1 and None is 2.
                    ComboBoxHashSetType.SelectedIndex = 0;
                    break;
                case HashList.WhiteList:
                    ComboBoxHashSetType.SelectedIndex = 1;
                    break;
                case HashList.None:
                    ComboBoxHashSetType.SelectedIndex = 2;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(hashlist.ToString());
            }
            return true;
        }

        private void BlackWhiteHashSet_OnLoaded(object sender, RoutedEventArgs e)
        {
            // This guard stops a later Loaded event after ImportData from adding the three items
            // again or resetting the selection to the first item.
            if (__Loaded)
                return;
            __Loaded = true;

            ComboBoxHashSetType.Items.Add(HashList.BlackList.GetString());
            ComboBoxHashSetType.Items.Add(HashList.WhiteList.GetString());
            ComboBoxHashSetType.Items.Add(HashList.None.GetString());

            ComboBoxHashSetType.SelectedIndex = 0;
        }
    }
}
