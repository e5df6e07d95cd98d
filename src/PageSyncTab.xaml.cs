using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Utility;

namespace OutlookSync
{
    /// <summary>
    /// PageSyncTab.xaml 的互動邏輯: the server's calendars by type, the default-calendar mode and
    /// the address books to sync.
    /// </summary>
    public partial class PageSyncTab : Page
    {
        public delegate void ClickOKCallback(object sender, RoutedEventArgs e);

        /// <summary>
        /// Set by saveSetting when the default-calendar mode was changed.
        /// </summary>
        public bool bModeChange;
        private ClickOKCallback _clickOK;
        private PageAddressBookSetting _pageAddressBook = new PageAddressBookSetting();
        private List<M2KCalendar>[] _calendarLists;

        public PageSyncTab(ClickOKCallback clickOK)
        {
            InitializeComponent();
            _clickOK = clickOK;
        }

        private void PageSyncTab_Loaded(object sender, RoutedEventArgs e)
        {
            checkDefaultMode.IsChecked = Settings.conf.bDefaultMode;
            frameAddressBook.Navigate(_pageAddressBook);
            // Only the selected tab is in the visual tree, so the address-book page would load its list
            // only when its tab is opened; its Loaded handler is run now, and saveSetting can use it.
            _pageAddressBook.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent, _pageAddressBook));

            // The list is fetched once; a later return to this page keeps it.
            if (_calendarLists != null)
                return;

            var bwLoad = new BackgroundWorker();
            bwLoad.DoWork += (s, o) =>
            {
                o.Result = new List<M2KCalendar>[]
                {
                    M2KUtil.getCalendarsByType(M2KCalendarType.Personal),
                    M2KUtil.getCalendarsByType(M2KCalendarType.Shared),
                    M2KUtil.getCalendarsByType(M2KCalendarType.Public)
                };
            };
            bwLoad.RunWorkerCompleted += (s, o) =>
            {
                // Only a complete result is kept, so after a failure the next load fetches again.
                var calendarLists = o.Result as List<M2KCalendar>[];
                if (calendarLists == null || Array.IndexOf(calendarLists, null) >= 0)
                {
                    MessageBox.Show(this.TryFindResource("msgGetCalendarFail") as string);
                    App.window.GoToAccountPage();
                    return;
                }
                _calendarLists = calendarLists;

                StackPanel[] stacks = { stackPersonal, stackShared, stackPublic };
                for (int i = 0; i < stacks.Length; i++)
                {
                    foreach (M2KCalendar calendar in _calendarLists[i])
                    {
                        // Unnamed calendars are shown under the same fallback names that the sync uses.
                        if (string.IsNullOrEmpty(calendar.sDisplayName))
                        {
                            calendar.sDisplayName = calendar.Type == M2KCalendarType.Personal ? this.TryFindResource("defaultPersonalCalendar") as string
                                : calendar.Type == M2KCalendarType.Public ? this.TryFindResource("publicCalendar") as string
                                : calendar.sOwner + this.TryFindResource("defaultSharedCalendar");
                        }
                        CalendarListItem item = new CalendarListItem(calendar);
                        item.IsChecked = Settings.syncData.SyncCalendars.Contains(new Tuple<string, M2KCalendarType>(calendar.sID, calendar.Type));
                        stacks[i].Children.Add(item);
                    }
                }
                btnOK.IsEnabled = true;
            };
            bwLoad.RunWorkerAsync();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            _clickOK?.Invoke(sender, e);
        }

        /// <summary>
        /// 回傳是否儲存設定成功; refused while the calendars or the address books are still loading.
        /// </summary>
        public bool saveSetting()
        {
            if (_calendarLists == null || !_pageAddressBook.saveSetting())
                return false;

            Settings.syncData.SyncCalendars.Clear();
            foreach (StackPanel stack in new StackPanel[] { stackPersonal, stackShared, stackPublic })
            {
                foreach (CalendarListItem item in stack.Children)
                {
                    if (item.IsChecked == true)
                    {
                        Settings.syncData.SyncCalendars.Add(new Tuple<string, M2KCalendarType>(item.CalendarID, item.CalendarType));
                    }
                }
            }

            bool bDefaultMode = checkDefaultMode.IsChecked == true;
            bModeChange = bDefaultMode != Settings.conf.bDefaultMode;
            Settings.conf.bDefaultMode = bDefaultMode;

            Settings.save();
            return true;
        }
    }
}
