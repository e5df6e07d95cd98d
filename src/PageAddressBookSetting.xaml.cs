/*
 * Page where the user picks which address books to sync and whether contacts sync one way. On its
 * first load it fetches the address book list on a background worker, then fills the tree with one
 * checkable item per book, pre-checked from Settings.syncData.adbList. The Select All button flips
 * every item, and its label follows whether all items are checked. saveSetting copies the checked
 * IDs back into the settings, but only after loading has finished.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using M2KContactLibrary;
using Utility;

namespace OutlookSync
{
    /// <summary>
    /// PageAddressBookSetting.xaml 的互動邏輯
    /// </summary>
    public partial class PageAddressBookSetting : System.Windows.Controls.Page
    {
        /// <summary>
        /// Filled by the background worker; stays null when the fetch failed.
        /// </summary>
        M2KAddressBook[] addressBookList;

        public bool bLoadFinish = false;
        /// <summary>
        /// True when every item is checked; decides what the Select All button does and says.
        /// </summary>
        bool selectAll = false;

        public PageAddressBookSetting()
        {
            InitializeComponent();
        }

        BackgroundWorker bwLoad;

        private void pageLoaded(object sender, RoutedEventArgs e)
        {
            checkOneWay.IsChecked = Settings.conf.bContactOneWayMode;

            // A worker that exists means the list is loading or already loaded, so later Loaded
            // events do not fetch or add items again.
            if (bwLoad != null)
                return;

            bwLoad = new BackgroundWorker();

            bwLoad.DoWork += (s, o) =>
            {
                addressBookList = M2KAPI.getAddressBookList();
            };

            bwLoad.RunWorkerCompleted += (s, o) =>
            {
                // A null list means the fetch failed, so the user is sent back to the account
                // page, and the next load of this page fetches the list again.
                if (addressBookList == null)
                {
                    bwLoad = null;
                    MessageBox.Show(this.TryFindResource("msgGetAddressBookFail") as string);
                    App.window.GoToAccountPage();
                    return;
                }

                int selectCount = 0;
                foreach (var adb in addressBookList)
                {
                    var item = new AddressBookItem(adb);
                    item.IsChecked = Settings.syncData.adbList.Exists(x => x == adb.adb_id);

                    if (item.IsChecked == true)
                        ++selectCount;

                    item.Checked += adbItemChanged;
                    item.Unchecked += adbItemChanged;

                    treeAddressBooks.Items.Add(item);
                }

                // An empty list also counts as all selected, since 0 equals 0.
                selectAll = selectCount == treeAddressBooks.Items.Count;
                string btnContent = selectAll ? "msgUnselectAll" : "msgSelectAll";
                btnSelectAll.Content = this.TryFindResource(btnContent) as string;

                bLoadFinish = true;
            };

            bwLoad.RunWorkerAsync();
        }

        private void adbItemChanged(object sender, RoutedEventArgs e)
        {
            int selectCount = 0;
            foreach (AddressBookItem adbItem in treeAddressBooks.Items)
            {
                if (adbItem.IsChecked == true)
                    ++selectCount;
            }

            selectAll = selectCount == treeAddressBooks.Items.Count;
            string btnContent = selectAll ? "msgUnselectAll" : "msgSelectAll";
            btnSelectAll.Content = this.TryFindResource(btnContent) as string;
        }

        private void btnSelectAllClick(object sender, RoutedEventArgs e)
        {
            // Sets every item to the opposite of the current all-selected state; each change also
            // fires adbItemChanged, and the lines below then settle the same label.
            bool check = !selectAll;

            foreach (AddressBookItem adbItem in treeAddressBooks.Items)
            {
                adbItem.IsChecked = check;
            }

            string btnContent = check ? "msgUnselectAll" : "msgSelectAll";
            btnSelectAll.Content = this.TryFindResource(btnContent) as string;
            selectAll = check;
        }

        /// <summary>
        /// 回傳是否儲存設定成功
        /// </summary>
        public bool saveSetting()
        {
            // Before the list arrives the tree is empty, so saving then would wipe the stored
            // selection.
            if (!bLoadFinish)
                return false;

            Settings.conf.bContactOneWayMode = checkOneWay.IsChecked == true;

            // The stored list is rebuilt from scratch, so unchecked books drop out.
            Settings.syncData.adbList.Clear();
            foreach (AddressBookItem treeRoot in treeAddressBooks.Items)
            {
                if (treeRoot.IsChecked.Value)
                {
                    Settings.syncData.adbList.Add(treeRoot.adb.adb_id);
                }
            }
            return true;
        }
    }
}
