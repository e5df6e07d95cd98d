/*
 * Runs one calendar and address-book sync pass on a background worker and shows a progress row for
 * each item in a log panel. It also holds the settings screens that slide in beside that panel.
 * sync() checks the re-entry flag, the restart conditions and the database file, then starts a
 * BackgroundWorker. The worker logs in, reconciles the configured calendar list with the server
 * and with the local Outlook folders, imports events, and can sync address books. Rows are added
 * through the dispatcher and updated by ProgressChanged; RunWorkerCompleted picks an error page or
 * re-sorts the rows, then stamps the main window's last-sync times. btnOK_Click saves the settings
 * pages and slides back, which starts a new sync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Navigation;
using System.ComponentModel;
using Utility;
using Redemption;
using M2KContactLibrary;
using System.IO;

namespace OutlookSync
{
    public partial class PageMain : Page
    {
        /// <summary>
        /// Re-entry flag for sync(). It is set and cleared only on the UI thread: in sync() itself,
        /// in its missing-database branch, and in RunWorkerCompleted.
        /// </summary>
        private bool _bSyncing = false;
        /// <summary>
        /// Main window shared with the rest of the app. It supplies isInit and tAppStart, receives
        /// the last-sync timestamps, and owns the page navigation used for error, password and main
        /// pages.
        /// </summary>
        private MainWindow _stMain;

        /// <summary>
        /// Keeps the caller's MainWindow reference so the page can drive navigation and timestamps
        /// on it.
        /// </summary>
        public PageMain(ref MainWindow stMain)
        {
            InitializeComponent();
            _stMain = stMain;
        }

        private void btnFinish_Click(object sender, RoutedEventArgs e)
        {
            _stMain.Close();
        }

        private void btnSync_Click(object sender, RoutedEventArgs e)
        {
            sync();
        }

        private void PageMain_Loaded(object sender, RoutedEventArgs e)
        {
            // Cancels every frameSetting navigation that is not a New one (Back, Forward,
            // Refresh). Settings pages can then only be replaced, never reached again from the
            // journal.
            frameSetting.Navigating += (s, o) => { if (o.NavigationMode != NavigationMode.New) { o.Cancel = true; } };
        }

        private void Restart()
        {
            // Restart myself
            string myPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // Starts OutlookSync.exe from this assembly's own folder as a new process, then shuts
            // the current application down.
            System.Diagnostics.Process myProgram = new System.Diagnostics.Process();
            myProgram.StartInfo.UseShellExecute = false;
            myProgram.StartInfo.FileName = System.IO.Path.Combine(myPath, "OutlookSync.exe");
            myProgram.StartInfo.WorkingDirectory = myPath;
            // When the page is not on screen, the new instance gets the "startup" argument;
            // otherwise it starts with no arguments.
            if(!this.IsVisible)
            {
                myProgram.StartInfo.Arguments = "startup";
            }
            // The new process is started before Shutdown, so for a short time both instances
            // exist.
            myProgram.Start();
            Application.Current.Shutdown();
        }

        private bool CheckRestart()
        {
            // Passing true forces a full collection before measuring, so the figure is the managed
            // heap that survives collection, not garbage waiting to be freed.
            long mem = GC.GetTotalMemory(true);
            Log.Write(LogLevel.DEBUG, $"TotalMemory: {mem}");

            // Restart myself
            if(mem > 524288000L)
            {
                // Threshold is 524288000 bytes, that is 500 × 1024 × 1024.
                Log.Write(LogLevel.Info, $"Restart with TotalMemory: {mem}");
                Restart();
                return true;
            }
            // Time-based restart fires only during the 05:00–05:59 hour and only if the app has
            // run more than five hours. Example: started 23:30, checked at 05:10 gives 5.67 hours
            // and a restart; started 01:00, checked at 05:30 gives 4.5 hours and no restart.
            if(DateTime.Now.Hour == 5)
            {
                if((DateTime.Now - _stMain.tAppStart).TotalHours > 5)
                {
                    Log.Write(LogLevel.Info, "Restart with DateTime");
                    Restart();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// bSyncAdb also adds address-book rows and runs the contact sync, and it decides whether
        /// the contact timestamps are updated. bCheckRestart lets a caller run the memory and time
        /// check before any work starts.
        /// </summary>
        public void sync(bool bSyncAdb = true, bool bCheckRestart = false)
        {
            // Re-entry guard: while a sync is running, or before the main window is initialised,
            // further calls are ignored. _bSyncing is cleared in RunWorkerCompleted, or when the
            // database is missing.
            if (_bSyncing || !_stMain.isInit) return;
            _bSyncing = true;

            // The check runs after _bSyncing is set. When it triggers a restart, the flag is left
            // set while the application shuts down, so no sync starts in the meantime.
            if(bCheckRestart)
            {
                if(CheckRestart()) { return; }
            }

            Log.Write(LogLevel.DEBUG, "Start sync");

            // Check db file exist
            if (!File.Exists(Constant.dbFile))
            {
                // Nothing has been started yet, so the flag can be cleared directly here instead
                // of in RunWorkerCompleted.
                _stMain.GoPageError(this.TryFindResource("msgDbNotFound") as string);
                // As after any other failed run, the next try comes one interval later.
                _stMain.tCalendarLastSync = DateTime.Now;
                if (bSyncAdb)
                {
                    _stMain.tContactLastSync = DateTime.Now;
                    // Same timestamp values as RunWorkerCompleted writes after a finished run.
                    _stMain.tDelayContactSync = DateTime.MaxValue;
                }
                _bSyncing = false;
                return;
            }

            // Show page                
            _stMain.MainFrame.Navigate(this);
            
            // Buttons in gridStatus stay disabled until RunWorkerCompleted calls enableButtons().
            disableButtons();

            // reset log
            stackLog.Children.Clear();

            // Captured by the worker closures. It is overwritten when DoWork actually begins, so
            // the saved nLastSyncStartTime is the worker's start, not the click.
            DateTime stStartTime = DateTime.Now;

            // Run on background_thread.
            var bw = new BackgroundWorker();
            // Needed because the worker is handed to CalendarSynchronizer and ContactSynchronizer.
            // BackgroundWorker throws InvalidOperationException from ReportProgress when this is
            // false.
            bw.WorkerReportsProgress = true;
            // loginReturn and errorMsg are written on the worker thread and read in
            // RunWorkerCompleted. A failed login takes precedence over errorMsg there.
            M2KErrorNum loginReturn = M2KErrorNum.SUCCESS;
            string errorMsg = null;
            // Runs on a thread-pool thread. Log rows are created only through
            // Dispatcher.BeginInvoke, and their progress only through ReportProgress.
            bw.DoWork += (s, o) => {
                stStartTime = DateTime.Now;

                try
                {
                    // Login
                    loginReturn = M2KUtil.login();
                    // Returning here leaves errorMsg null, so RunWorkerCompleted chooses the page
                    // from the login error code alone.
                    if (loginReturn != M2KErrorNum.SUCCESS) { return; }

                    // Variable
                    List<M2KCalendar> personal_calendars = null;
                    List<M2KCalendar> shared_calendars = null;
                    List<M2KCalendar> public_calendars = null;

                    List<Tuple<string, M2KCalendarType>> syncCalendars = null;
                    List<Tuple<string, M2KCalendarType>> existCalendars = null;

                    // Load personal/shared/public calendars with permission
                    try
                    {
                        // The status list must be loaded first: getAllCalendarIDTuple,
                        // M2KCalendarIDToEntryID and getCalendarStatus below all read from it.
                        CalendarSyncStatus.loadCalendarStatusList();
                    }
                    catch(Exception e)
                    {
                        errorMsg = (this.TryFindResource("msgLoadCalendarSyncStatusError") as string) + e.ToString();
                        Log.Write(LogLevel.Error, "load CalendarSyncStatus failed, err: {0}", e.ToString());
                        return;
                    }
                    // RemoveAll further down works on the list returned by this property.
                    syncCalendars = Settings.syncData.SyncCalendars;
                    // Snapshot of every calendar that currently has a sync status, taken before
                    // any pruning. At the end, any entry missing from the pruned sync list has its
                    // Outlook folder and status deleted.
                    existCalendars = CalendarSyncStatus.getAllCalendarIDTuple();

                    // Remove the not exist calenar
                    foreach (Tuple<string, M2KCalendarType> calendar in syncCalendars)
                    {
                        // A sync-list entry whose local Outlook folder no longer exists loses its
                        // status record here, so the import below can create the folder again.
                        if (!RDOUtil.isM2KCalendarExist(CalendarSyncStatus.M2KCalendarIDToEntryID(calendar)))
                        {
                            CalendarSyncStatus.removeCalendar(calendar, true);
                            Log.Write(LogLevel.DEBUG, "Remove sync tuple {0} ({1})", calendar.Item1, calendar.Item2.ToString());
                        }
                    }

                    // Each call returns null when the server query fails, and that aborts the run.
                    personal_calendars = M2KUtil.getCalendarsByType(M2KCalendarType.Personal);
                    shared_calendars = M2KUtil.getCalendarsByType(M2KCalendarType.Shared);
                    public_calendars = M2KUtil.getCalendarsByType(M2KCalendarType.Public);

                    // An empty list is accepted; only null counts as a failure. In that case the
                    // error page shows msgGetCalendarFail, and nothing is imported or deleted.
                    if (personal_calendars == null || shared_calendars == null || public_calendars == null)
                    {
                        Log.Write(LogLevel.Error, "Cannot get calendar from server");
                        errorMsg = this.TryFindResource("msgGetCalendarFail") as string;
                        return;
                    }

                    // Log list
                    foreach (M2KCalendar c in personal_calendars) { Log.Write(LogLevel.DEBUG, $"Get personal calendar {c.sDisplayName} {c.sID}"); }
                    foreach (M2KCalendar c in shared_calendars) { Log.Write(LogLevel.DEBUG, $"Get shared calendar {c.sDisplayName} {c.sID}"); }
                    foreach (M2KCalendar c in public_calendars) { Log.Write(LogLevel.DEBUG, $"Get public calendar {c.sDisplayName} {c.sID}"); }

                    // Add personal/shared/public calendars in sync list into show log.
                    foreach (var i in syncCalendars)
                    {
                        // user maybe delete this calendar in outlook, so it can't be found in list,
                        // if displayName is empty, then need update it first.
                        string strDisplayName = null;
                        M2KCalendar calendar = null;
                        try
                        {
                            switch (i.Item2)
                            {
                                case M2KCalendarType.Personal:
                                    // Lookup is by ID inside the list of the entry's own type, so
                                    // the same ID under two types stays separate.
                                    calendar = personal_calendars.Find(x => x.sID == i.Item1);
                                    if (calendar == null) 
                                    {
                                        Log.Write(LogLevel.Info, "calendar is deleted, type: personal, id: " + i.Item1 + ", displayname: " + (CalendarSyncStatus.getCalendarStatus(i.Item1, i.Item2)?.sDisplayNameAtOutlook ?? "status not exist")); 
                                        continue; 
                                    }
                                    strDisplayName = calendar.sDisplayName;
                                    if (string.IsNullOrEmpty(strDisplayName))
                                    {
                                        strDisplayName = this.TryFindResource("defaultPersonalCalendar") as string;
                                    }
                                    break;
                                case M2KCalendarType.Shared:
                                    calendar = shared_calendars.Find(x => x.sID == i.Item1);
                                    if (calendar == null) 
                                    {
                                        Log.Write(LogLevel.Info, "calendar is deleted, type: shared, id: " + i.Item1 + ", displayname: " + (CalendarSyncStatus.getCalendarStatus(i.Item1, i.Item2)?.sDisplayNameAtOutlook ?? "status not exist")); 
                                        continue; 
                                    }
                                    strDisplayName = calendar.sDisplayName;
                                    if (string.IsNullOrEmpty(strDisplayName))
                                    {
                                        // Shared calendars without a name show the owner followed
                                        // by the defaultSharedCalendar text. For example, owner
                                        // "X" gives "X" plus that suffix.
                                        strDisplayName = shared_calendars.Find(x => x.sID == i.Item1).sOwner
                                            + this.TryFindResource("defaultSharedCalendar")?.ToString();
                                    }
                                    break;
                                case M2KCalendarType.Public:
                                    calendar = public_calendars.Find(x => x.sID == i.Item1);
                                    if (calendar == null) 
                                    {
                                        Log.Write(LogLevel.Info, "calendar is deleted, type: public, id: " + i.Item1 + ", displayname: " + (CalendarSyncStatus.getCalendarStatus(i.Item1, i.Item2)?.sDisplayNameAtOutlook ?? "status not exist")); 
                                        continue; 
                                    }
                                    strDisplayName = calendar.sDisplayName;
                                    if (string.IsNullOrEmpty(strDisplayName))
                                    {
                                        strDisplayName = this.TryFindResource("publicCalendar") as string;
                                    }      
                                    break;
                                // An unknown type leaves strDisplayName null, and a row is still
                                // added with no text.
                                default: break;
                            }
                        }
                        catch { continue; }

                        // Row creation is queued on the UI dispatcher at Normal priority. Progress
                        // reports from the synchronizers are posted later to the same dispatcher,
                        // so a row is queued ahead of the updates meant for it.
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action<string, string, M2KCalendarType>(addCalendarIntoStackLog), strDisplayName, i.Item1, i.Item2);
                    }

                    // Set addressbook progress
                    if (bSyncAdb) { setAddressBookProgress(); }

                    //Import M2K's personal/shared/public calendars into local
                    try
                    {
                        // Only the personal list receives bDefaultMode; shared and public
                        // calendars always sync with it false.
                        syncCalendarsInList(syncCalendars, personal_calendars, bw, Settings.conf.bDefaultMode);
                        syncCalendarsInList(syncCalendars, shared_calendars, bw);
                        syncCalendarsInList(syncCalendars, public_calendars, bw);

                        // remove deleted calendars
                        syncCalendars.RemoveAll(x => (x.Item2 == M2KCalendarType.Personal && !(personal_calendars.Exists(y => y.sID == x.Item1 && y.Type == x.Item2))));
                        syncCalendars.RemoveAll(x => (x.Item2 == M2KCalendarType.Shared && !(shared_calendars.Exists(y => y.sID == x.Item1 && y.Type == x.Item2))));
                        syncCalendars.RemoveAll(x => (x.Item2 == M2KCalendarType.Public && !(public_calendars.Exists(y => y.sID == x.Item1 && y.Type == x.Item2))));

                        // Remove not in sync list calendar
                        // M2K calendar will not be found in Settings.syncData.SyncCalendars when first time sync
                        foreach (var pair in existCalendars)
                        {
                            // Tuple equality compares both items by value, so an existing calendar
                            // survives only if the same ID and type are still in the pruned sync
                            // list.
                            if (syncCalendars.Count(x => x.Equals(pair)) == 0)
                            {
                                Log.Write(LogLevel.Info, $"delete outlook calendar, type: {pair.Item2}, id: {pair.Item1}, displayname: {CalendarSyncStatus.getCalendarStatus(pair.Item1, pair.Item2)?.sDisplayNameAtOutlook ?? "status not exist"}");
                                RDOUtil.removeM2KCalendar(CalendarSyncStatus.M2KCalendarIDToEntryID(pair));
                                CalendarSyncStatus.removeCalendar(pair, true);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures here are only logged. errorMsg stays null, the address-book
                        // sync still runs, and the run ends on the success path.
                        Log.Write(LogLevel.Error, "Unhandling exception: {0}", e.ToString());
                    }

                    // Import adb into local.
                    if (bSyncAdb) { syncAddressBook(s); }

                    Log.Write(LogLevel.DEBUG, "End sync");
                }
                catch(Exception e)
                {
                    Log.Write(LogLevel.Error, "Unhandling exception: {0}", e.ToString());
                    // Any exception outside the inner handlers ends the worker. The error page
                    // then shows the msgUnknownError text followed by the exception message.
                    errorMsg = (this.TryFindResource("msgUnknownError") as string) + e.Message;
                }
            };

            // When background_thread complete
            bw.RunWorkerCompleted += (s, o) => {
                // Runs on the UI thread. Priority: a failed login chooses the page, then errorMsg
                // shows the error page, and otherwise the results are saved and sorted. Login
                // codes not listed below show no page.
                if (loginReturn != M2KErrorNum.SUCCESS)
                {
                    switch (loginReturn)
                    {
                        case M2KErrorNum.PASSWORD_EXPIRE:
                            _stMain.GoPagePassword();
                            break;
                        case M2KErrorNum.API_REQUEST_ERROR:
                            _stMain.GoPageError(this.TryFindResource("msgConnectionError") as string);
                            break;
                        case M2KErrorNum.API_RESPONSE_ERROR:
                            _stMain.GoPageError(this.TryFindResource("msgLoginError") as string);
                            break;
                        default: break;
                    }
                }
                else if (errorMsg != null)
                {
                    _stMain.GoPageError(errorMsg);
                }
                else
                {
                    // The sync start time is stored and the configuration saved only when the run
                    // had no login failure and no error message.
                    Settings.conf.nLastSyncStartTime = Util.datetime2Timestamp(stStartTime);
                    Settings.save(Settings.type.Configuration);

                    // 排序log，失敗在最上面，成功在最下面
                    List<progressText> lstPlaceAtDown = new List<progressText>();
                    List<progressText> lstPlaceAtUp = new List<progressText>();

                    //根据序号查找
                    for (int i = 0; i < stackLog.Children.Count; i++)
                    {
                        // Every row not at exactly 100 is marked as an error and moved up, and
                        // order within each group is kept. Example: A(100), B(40), C(100) becomes
                        // B, A, C, with B flagged.
                        if ((stackLog.Children[i] as progressText).Progress != 100)
                        {
                            (stackLog.Children[i] as progressText).bErrorStatus = true;
                            lstPlaceAtUp.Add(stackLog.Children[i] as progressText);
                        }
                        else
                        {
                            (stackLog.Children[i] as progressText).bErrorStatus = false;
                            lstPlaceAtDown.Add(stackLog.Children[i] as progressText);
                        }
                    }

                    stackLog.Children.Clear();

                    foreach (progressText pText in lstPlaceAtUp) { stackLog.Children.Add(pText); }
                    foreach (progressText pText in lstPlaceAtDown) { stackLog.Children.Add(pText); }
                }

                // Written on every outcome, failed login included, so the next scheduled attempt
                // is timed from now.
                _stMain.tCalendarLastSync = DateTime.Now;
                if (bSyncAdb)
                {
                    _stMain.tContactLastSync = DateTime.Now;
                    _stMain.tDelayContactSync = DateTime.MaxValue;
                }

                // Compact the Large Object Heap
                System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
                // CompactOnce takes effect on the next blocking full collection, which
                // GC.Collect() starts here; afterwards the runtime puts the mode back to default.
                GC.Collect();

                // Cleared before the buttons come back, so a click right after can start a new
                // run.
                _bSyncing = false;
                
                // Enable buttons
                enableButtons();
            };

            // progress changed
            bw.ProgressChanged += (s, o) => {
                // Runs on the UI thread. Updates the first row whose SyncItem equals the reported
                // one; a report with no matching row is only logged.
                SyncItem syncItem = o.UserState as SyncItem;
                // 更新相對應的
                for (int i = 0; i < stackLog.Children.Count; i++)
                {
                    progressText pText = stackLog.Children[i] as progressText;
                    if (pText.item.Equals(syncItem))
                    {
                        pText.Progress = o.ProgressPercentage;
                        return;
                    }
                }

                Log.Write(LogLevel.Error, "Cannot find item {0} in list", syncItem.ToString());
            };

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Called on the worker thread. Adds a row only for configured address-book IDs that the
        /// server still returns. The copy into a List&lt;T&gt; is what makes Find available.
        /// </summary>
        private void setAddressBookProgress()
        {
            // Get addressbook information from server.
            List<M2KAddressBook> adbList = new List<M2KAddressBook>(M2KAPI.getAddressBookList());

            // Show syncLog
            foreach (string adbId in Settings.syncData.adbList)
            {
                M2KAddressBook adb = adbList.Find(x => x.adb_id == adbId);
                if (adb != null)
                {
                    // An empty adb_id stands for the personal address book, which shows the
                    // localized name instead of the server name.
                    string adbName = (adb.adb_id == "") ?
                       this.TryFindResource("personalAddressBook") as string :
                      adb.adb_name;

                    this.Dispatcher.BeginInvoke(new Action<string, string>(addAddressBookIntoStackLog), adbId, adbName);
                }
            }
        }

        /// <summary>
        /// sender is the worker passed into DoWork, which lets the contact synchronizer report
        /// progress to the same ProgressChanged handler.
        /// </summary>
        private void syncAddressBook(object sender)
        {
            // Import adb into local.
            var csPlugin = new ContactSynchronizer(new ContactSyncStatus(Constant.contactSyncStatusFile), sender as BackgroundWorker);
            // Name used by the synchronizer for the personal address book, the same resource as
            // its log row.
            csPlugin.defaultName = this.TryFindResource("personalAddressBook") as string;
            csPlugin.doSync();
        }

        /// <summary>
        /// For each server calendar, fills in an empty display name, then imports or updates it
        /// when it is in the sync list, or removes its Outlook folder otherwise. Only event-sync
        /// exceptions are caught per calendar. Errors from import or renaming reach the caller and
        /// stop the remaining lists.
        /// </summary>
        private void syncCalendarsInList(List<Tuple<string, M2KCalendarType>> syncCalendars, List<M2KCalendar> calendars, BackgroundWorker worker, bool bDefaultMode = false)
        {
            if (calendars == null) { return; }

            foreach (M2KCalendar calendar in calendars)
            {
                // The name is written onto the server calendar object itself, so the import, the
                // rename check and the log lines below all see the fallback.
                if (string.IsNullOrEmpty(calendar.sDisplayName))
                {
                    if (calendar.Type == M2KCalendarType.Personal)
                    {
                        calendar.sDisplayName = this.TryFindResource("defaultPersonalCalendar") as string;
                    }
                    else if (calendar.Type == M2KCalendarType.Public)
                    {
                        calendar.sDisplayName = this.TryFindResource("publicCalendar") as string;
                    }
                    else
                    {
                        calendar.sDisplayName =
                            calendar.sOwner + this.TryFindResource("defaultSharedCalendar")?.ToString();
                    }
                }

                // 有在sync List中
                if (syncCalendars.Count(x => x.Item1 == calendar.sID && x.Item2 == calendar.Type) > 0)
                {
                    Log.Write(LogLevel.DEBUG, "Start sync calendar {0} ({1})", calendar.sDisplayName, calendar.sID);

                    // Import M2K calendar into local RDO calendar
                    RDOUtil.importM2KCalendar(calendar, bDefaultMode);

                    // Sync to M2K calendar info (display name) into modify 
                    syncCalendarInfo(calendar, bDefaultMode);

                    // Sync events from M2K calendar into RDO calendar 
                    try 
                    { 
                        // Takes the worker so the synchronizer can report progress for this
                        // calendar's row.
                        CalendarSynchronizer cs = new CalendarSynchronizer(calendar, worker);
                        cs.syncEventsInCalendar(); 
                    }
                    catch (Exception e)
                    {
                        Log.Write(LogLevel.Error, "Unhandling exception: {0}", e.ToString());
                        continue;
                    }
                }
                else
                {
                    // 沒在Sync list中，移除RDO folder
                    string m2KEntryID = CalendarSyncStatus.M2KCalendarIDToEntryID(calendar.sID, calendar.Type);
                    // An empty entry ID means no Outlook folder is mapped, so nothing is removed.
                    // Only the folder is deleted here; the status record is left as it is.
                    if (!string.IsNullOrEmpty(m2KEntryID))
                    {
                        Log.Write(LogLevel.Info, $"delete outlook calendar, type: {calendar.Type}, id: {calendar.sID}, displayname: {CalendarSyncStatus.getCalendarStatus(calendar.sID, calendar.Type)?.sDisplayNameAtOutlook ?? "status not exist"}");
                        RDOUtil.removeM2KCalendar(m2KEntryID);
                    }
                }
            }
        }

        /// <summary>
        /// Sends a rename made in Outlook back to the server. It compares the folder's current name
        /// with the name stored at the last sync, and on success stores the new name in memory and
        /// in the database. On failure nothing is stored, so the same difference is seen again next
        /// run.
        /// </summary>
        private void syncCalendarInfo(M2KCalendar M2Kcalendar, bool bDefaultMode = false)
        {
            if (M2Kcalendar == null) { return; }

            // 目前不sync public calendar info            
            if (M2Kcalendar.Type == M2KCalendarType.Public) { return; }

            // Default mode的時候不需要改 1 代表是default calendar
            if (M2Kcalendar.Type == M2KCalendarType.Personal && M2Kcalendar.sID == "1")
            {
                // With default mode on, personal calendar "1" is skipped; in other modes it is
                // renamed like any other personal calendar.
                if (bDefaultMode) { return; }
            }

            // The status is looked up with the type derived from sFeeds, not from the Type
            // property used elsewhere.
            CalendarStatus calendarStatus = CalendarSyncStatus.getCalendarStatus(
                M2Kcalendar.sID, M2KCalendar.getCalendarTypeFromFeed(M2Kcalendar.sFeeds));
            if (calendarStatus == null) 
            {
                Log.Write(LogLevel.Error, $"Cannot get calendarID of {M2Kcalendar.sDisplayName}");
                return; 
            }
            RDOFolder rdoCalendar = RDOUtil.getM2KCalendarByEntryID(calendarStatus.sRDOEntryID);
            if (rdoCalendar == null) 
            {
                Log.Write(LogLevel.Error, $"Cannot get RDOFolder of {calendarStatus.sM2KCalendarID}");
                return; 
            }

            // modify display name
            if (calendarStatus.sDisplayNameAtOutlook != rdoCalendar.Name)
            {
                // not change at outlook, modify display to server
                if (M2KUtil.modifyCalendarName(calendarStatus, M2Kcalendar, RDOUtil.getOriginName(rdoCalendar.Name, calendarStatus.nType)))
                {
                    calendarStatus.sDisplayNameAtOutlook = rdoCalendar.Name;
                    CalendarSyncStatus.updateCalendarStatusToDb(
                        calendarStatus.nCalendarStatusDbID,
                        new Dictionary<string, object>()
                        {
                            {"sDisplayNameAtOutlook", rdoCalendar.Name }
                        }
                     );
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread via BeginInvoke from the worker. The SyncItem of ID and type is
        /// the key ProgressChanged uses to find this row.
        /// </summary>
        private void addCalendarIntoStackLog(string text, string M2KCalendarID, M2KCalendarType type)
        {
            progressText pText = new progressText();
            pText.item = new SyncItem(M2KCalendarID, type);
            pText.Text = text;
            pText.Progress = 0;
            pText.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Width is copied once from stackLog at creation, so later changes to the panel width
            // do not resize existing rows.
            pText.Width = stackLog.Width;
            pText.Margin = new Thickness(10, 5, 10, 5);
            stackLog.Children.Add(pText);
            return;
        }

        /// <summary>
        /// Address-book rows use the single-ID SyncItem key, with the same layout and starting
        /// progress as calendar rows.
        /// </summary>
        private void addAddressBookIntoStackLog(string adbId, string name)
        {
            progressText pText = new progressText();
            pText.item = new SyncItem(adbId);
            pText.Text = name;
            pText.Progress = 0;
            pText.HorizontalAlignment = HorizontalAlignment.Stretch;
            pText.Width = stackLog.Width;
            pText.Margin = new Thickness(10, 5, 10, 5);
            stackLog.Children.Add(pText);
            return;
        }

        /// <summary>
        /// Also handed to PageSyncTab as its OK callback, so one handler serves both settings
        /// pages. The branch follows the exact runtime type of frameSetting's content, so
        /// subclasses of either page match neither branch.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Check the Account information
            if (frameSetting.Content.GetType() == typeof(PageAccount))
            {
                PageAccount page = frameSetting.Content as PageAccount;

                // save settings
                if (!page.saveSetting()) { return; }

                // load rdo profile & store
                // 允許user使用不同user登入
                if (!RDOUtil.loadProfileAndStore(Settings.account.sProfile, Settings.account.sStore))
                {
                    // The store must load before any calendar is removed or any login attempt
                    // runs; on failure the user stays on the account page.
                    MessageBox.Show(this.TryFindResource("msgStoreFail") as string);
                    return;
                }

                // delete local calendar
                // 當下拉式選單切換，要reload calendar，刪掉現有cal。
                // login不一樣的private account, 刪除所有local calendar
                // 在同profile&store下，要reload，刪除所有local calendar，login仍使用既有帳號
                if (page.bNeedReload)
                {
                    // Local calendars are removed before the re-login, so they are gone even if
                    // that login later fails.
                    RDOUtil.removeAllM2KCalendar();
                }
                // Re-login to M2K
                if (page.bNeedRelogin)
                {
                    // use Background worker, show a loading page
                    bool bLoginSuccess = false;
                    // Shows the loading page while login runs on a worker, so the UI thread stays
                    // responsive.
                    frameSetting.Navigate(new PageLoading());
                    var bw = new BackgroundWorker();
                    bw.DoWork += (s, o) => {
                        if (M2KUtil.login() == M2KErrorNum.SUCCESS)
                        {
                            bLoginSuccess = true;
                        }
                    };

                    // On success a reload goes to the sync tab so calendars can be picked again;
                    // otherwise it slides back and syncs. On failure a new account page replaces
                    // the loading page.
                    bw.RunWorkerCompleted += (s, o) => {
                        if (bLoginSuccess)
                        {
                            if (page.bNeedReload)
                                frameSetting.Navigate(new PageSyncTab(new PageSyncTab.ClickOKCallback(btnOK_Click)));
                            else
                                TranToMain(true);
                        }
                        else
                        {
                            frameSetting.Navigate(new PageAccount(ref _stMain));
                            MessageBox.Show(this.TryFindResource("msgLoginFail") as string);
                        }
                    };

                    bw.RunWorkerAsync(true);
                }
                else
                {
                    TranToMain(true);
                }

            }
            // Check the sync tab information
            else if (frameSetting.Content.GetType() == typeof(PageSyncTab))
            {
                // Saves the sync tab settings. When the mode changed, the status of personal
                // calendar "1" is cleared so the next sync re-imports it to match the new mode.
                PageSyncTab page = frameSetting.Content as PageSyncTab;

                // save settings
                if (!page.saveSetting()) { return; }

                // 如果mode 有變化的話
                if (page.bModeChange)
                {
                    // With default mode now on, the local folder of calendar "1" is removed first,
                    // using the entry ID from its status.
                    if (Settings.conf.bDefaultMode)
                    {
                        CalendarStatus calendarStatus = CalendarSyncStatus.getCalendarStatus("1", M2KCalendarType.Personal);
                        if (calendarStatus != null)
                        {
                            // remove personal calendar if exist
                            RDOUtil.removeM2KCalendar(calendarStatus.sRDOEntryID);
                        }
                        // remove status, so that M2K calendar will be import later
                        CalendarSyncStatus.removeCalendar(CalendarSyncStatus.getCalendarStatus("1", M2KCalendarType.Personal), true);
                    }
                    else
                    {
                        // can't find RDOEntryID, so just remove.
                        CalendarSyncStatus.removeCalendar(CalendarSyncStatus.getCalendarStatus("1", M2KCalendarType.Personal ), false);
                    }
                }
                // Sliding back triggers a full sync once the animation completes.
                TranToMain(true);
            }
        }

        /// <summary>
        /// Login runs synchronously on the UI thread, and the sync tab is shown whatever it
        /// returns. The main grid then slides 640 units left over one second; buttons stay disabled
        /// until TranToMain re-enables them.
        /// </summary>
        private void btnSyncSetting_Click(object sender, RoutedEventArgs e)
        {
            M2KUtil.login();
            frameSetting.Content = new PageSyncTab(new PageSyncTab.ClickOKCallback(btnOK_Click));
            disableButtons();
            gridMain.RenderTransform = new TranslateTransform();
            TranslateTransform transform = gridMain.RenderTransform as TranslateTransform;

            DoubleAnimation animation = new DoubleAnimation
            {
                From = 0,
                To = -640,
                Duration = TimeSpan.FromSeconds(1),
                EasingFunction = new QuinticEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            };

            animation.Completed += (s, o) => {
                return;
            };

            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Slides the main grid from -640 back to 0. The new TranslateTransform and explicit From
        /// give the same start whatever the previous offset was.
        /// </summary>
        private void TranToMain(bool reSync = false)
        {
            gridMain.RenderTransform = new TranslateTransform();
            TranslateTransform transform = gridMain.RenderTransform as TranslateTransform;

            DoubleAnimation animation = new DoubleAnimation
            {
                From = -640,
                To = 0,
                Duration = TimeSpan.FromSeconds(1),
                EasingFunction = new QuinticEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            };

            // Buttons are enabled and the sync started only after the slide ends. sync() runs with
            // its defaults, so address books are included, and it does nothing while a run is
            // active.
            animation.Completed += (s, o) => {
                enableButtons();
                if(reSync) { sync(); }
                return;
            };

            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Only direct children of gridStatus whose exact type is Button are changed; nested or
        /// derived buttons are untouched.
        /// </summary>
        private void disableButtons()
        {
            foreach (object item in gridStatus.Children)
            {
                if (item.GetType() == typeof(Button)) { (item as Button).IsEnabled = false; }
            }
        }

        /// <summary>
        /// Same rule as disableButtons: only direct children of gridStatus whose exact type is
        /// Button.
        /// </summary>
        private void enableButtons()
        {
            foreach (object item in gridStatus.Children)
            {
                if (item.GetType() == typeof(Button)) { (item as Button).IsEnabled = true; }
            }
        }
    }
}
