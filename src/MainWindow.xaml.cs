/*
 * Drives the app's setup and sync flow as a state machine over RunningStatus. A single
 * BackgroundWorker does the work for the current status, then sets the next status. That work can
 * be loading settings, migrating old data, opening the status database, loading the Outlook
 * profile and store through RDOUtil, or logging in through M2KUtil. On completion, RenderPage
 * shows the matching page. btnNext_Click reads which setup page the user is on, updates the status
 * and restarts the worker; the error and password pages get it as their retry callback. A
 * one-second DispatcherTimer then counts down to the next calendar or contact sync, and either
 * calls PageMain.sync or reruns the worker while in an error or password state.
 */
using IWshRuntimeLibrary;
using Redemption;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Utility;


namespace OutlookSync
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// True only once the worker has reached the Sync state.
        /// </summary>
        public bool isInit => _nStatus == RunningStatus.Sync;
        /// <summary>
        /// Current step of the state machine: bw_DoWork chooses its work from it and RenderPage
        /// chooses a page from it. The constructor never sets it, so the first worker run uses the
        /// enum's default value.
        /// </summary>
        private RunningStatus _nStatus;
        private bool _bRememberPass;
        /// <summary>
        /// Copied from the account page's bNeedReload; when true, the SettingAccount worker step
        /// removes all M2K calendars before logging in. btnNext_Click resets it on every call.
        /// </summary>
        private bool _bCleanOutlook;
        private bool _bForceLogin;
        /// <summary>
        /// Set only by RealClose, so MainWindow_Closing lets that close go through instead of
        /// hiding the window.
        /// </summary>
        private bool _bForceShutdown;
        /// <summary>
        /// Makes the expired-log cleanup run only after the first worker completion.
        /// </summary>
        private bool _bDeleteLog = true;
        /// <summary>
        /// Holds this window so pages can be handed it by ref.
        /// </summary>
        private MainWindow _stSelf;
        /// <summary>
        /// The one worker that runs every state step; callers check IsBusy first because a
        /// BackgroundWorker throws InvalidOperationException when started while busy.
        /// </summary>
        private BackgroundWorker bw;
        private BackgroundWorker bwDeleteLog;
        private PageMain _pageMain;
        private PagePassword _pagePassword;
        private PageError _pageError;
        /// <summary>
        /// Counts automatic retries in the error and password states; when it equals
        /// Settings.conf.nRetryCount, the hidden window is shown.
        /// </summary>
        private int _nRetryCount;
        public DateTime tAppStart = DateTime.Now;
        /// <summary>
        /// Both last-sync times start at MaxValue and are set to now in bw_RunWorkerCompleted
        /// before the timer exists, so Tick never adds minutes to MaxValue.
        /// </summary>
        public DateTime tCalendarLastSync = DateTime.MaxValue;
        public DateTime tContactLastSync = DateTime.MaxValue;
        /// <summary>
        /// When not MaxValue, GetContactTimeSpan uses this fixed time instead of the interval-based
        /// contact deadline.
        /// </summary>
        public DateTime tDelayContactSync = DateTime.MaxValue;
        public DispatcherTimer timer;

        /// <summary>
        /// Builds the three reused pages once, so the error and password pages keep their message
        /// and retry callback between navigations. It then starts the worker at once, before the
        /// window has loaded.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            _stSelf = this;

            // PageMain receives the window by ref through _stSelf.
            _pageMain = new PageMain(ref _stSelf);
            _pagePassword = new PagePassword();
            _pageError = new PageError();

            RDOSession rdoSession = new RDOSession();
            tAppStart = DateTime.Now;

            bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(this.bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.bw_RunWorkerCompleted);
            // Kick off the worker thread to begin loading data.
            bw.RunWorkerAsync();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Enter acts as the Next button only while the account step is showing.
            this.KeyDown += (s, o) =>
                {
                    if (o.Key == Key.Return && _nStatus == RunningStatus.SettingAccount)
                    {
                        btnNext_Click(btnNext, null);
                    }
                };

            MainFrame.Navigating += (s, o) =>
                {
                    Log.Write(LogLevel.AllInfo, "Navigating to page {0}", o.Content.GetType().ToString());
                    // Back, forward and refresh navigations in the frame are cancelled, so only
                    // explicit Navigate calls change the page.
                    if (o.NavigationMode != NavigationMode.New)
                    {
                        o.Cancel = true;
                    }
                };

            // If the worker is still running, a loading page fills the gap until
            // bw_RunWorkerCompleted calls RenderPage. If it already finished before Loaded,
            // RenderPage is called here to catch up.
            if (bw.IsBusy)
            {
                MainFrame.Navigate(new PageLoading((string)TryFindResource("msgSettingLoading")));
            }
            else
            {
                RenderPage();
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Settings are saved on close only when setup finished and the app was syncing.
            if (_nStatus == RunningStatus.Sync)
            {
                Settings.save();
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // RealClose sets this flag, so the close goes ahead with no prompt and no hiding.
            if (_bForceShutdown == true)
            {
                return;
            }

            // On the account step, choosing Cancel in the confirmation keeps the window open, and
            // OK lets it close.
            if (_nStatus == RunningStatus.SettingAccount)
            {
                if (MessageBoxResult.OK != MessageBox.Show((string)TryFindResource("msgConfigError"), "", MessageBoxButton.OKCancel))
                {
                    e.Cancel = true;
                    return;
                }
            }
            else
            {
                // In every other state, closing hides the window to the tray and the close is
                // cancelled below.
                this.Hide();

                if (Settings.conf.bShowMinimizeAlert == true)
                {
                    bool? yes = CheckMessageBox.show((string)TryFindResource("msgMinimizeToIconAlert"), (string)TryFindResource("msgNoShowAgain"), Constant.ProductName);
                    // Only an explicit true from the check box turns the alert off; null or false
                    // keeps it.
                    if (yes == true)
                    {
                        Settings.conf.bShowMinimizeAlert = false;
                    }
                }
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Also serves as the retry callback for the error and password pages, so the sender may
        /// not be the Next button. It resets the retry counter and flags, then acts on whatever
        /// page the frame holds. A page not matched below, such as the error page, leaves _nStatus
        /// unchanged, so the worker reruns the current step. From InitRDOError, for example, that
        /// repeats the full init.
        /// </summary>
        public void btnNext_Click(object sender, RoutedEventArgs e)
        {
            _nRetryCount = 0;
            _bCleanOutlook = false;
            _bForceLogin = false;

            var type = MainFrame.Content.GetType();
            if (type == typeof(PageAccount))
            {
                PageAccount pageAccount = MainFrame.Content as PageAccount;
                _nStatus = RunningStatus.SettingAccount;
                // A failed save keeps the user on the account page with nothing restarted.
                if (pageAccount.saveSetting() == false)
                {
                    return;
                }

                // The profile and store are checked here on the UI thread, so a bad choice is
                // reported before the login step starts.
                if(!RDOUtil.loadProfileAndStore(Settings.account.sProfile, Settings.account.sStore))
                {
                    MessageBox.Show((string)TryFindResource("msgStoreFail"));
                    return;
                }

                _bRememberPass = pageAccount.bRememberPass;
                _bCleanOutlook = pageAccount.bNeedReload;
                _bForceLogin = pageAccount.bNeedRelogin;

                MainFrame.Navigate(new PageLoading((string)TryFindResource("msgAccountLoading")));
            }
            else if (type == typeof(PagePassword))
            {
                _nStatus = RunningStatus.SettingPassword;
                MainFrame.Navigate(new PageLoading((string)TryFindResource("msgLoginLoading")));
            }
            else if (type == typeof(PageSyncTab))
            {
                PageSyncTab pageSyncTab = MainFrame.Content as PageSyncTab;
                _nStatus = RunningStatus.SettingSync;
                if (pageSyncTab.saveSetting() == false)
                {
                    return;
                }
                // PageSyncTab has already saved the sync settings, so the worker only advances the
                // status.
                MainFrame.Navigate(new PageLoading());
            }
            else if (type == typeof(PageMain))
            {
                // The main page has no Next action, so the worker is not restarted.
                return;
            }

            // Next stays disabled until RenderPage enables it again on the account step.
            btnNext.IsEnabled = false;
            if (bw.IsBusy == false)
            {
                bw.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on the worker thread. Each case performs one step and sets _nStatus to the next
        /// state; bw_RunWorkerCompleted then renders the page for it. A case that leaves the status
        /// unchanged makes the same page show again.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                switch (_nStatus)
                {
                    // Init and InitRDOError share the full startup sequence, so a retry from the
                    // error page starts over from loading settings.
                    case RunningStatus.Init:
                    case RunningStatus.InitRDOError:
                        Settings.load();
                        // The log level is applied right after loading settings, so the later init
                        // messages follow the configured level.
                        Log.Level = Settings.conf.nLogLevel;
                        
                        // Check database file
                        if (checkMigration())
                        {
                            // Migration runs before the database file check, so that check sees
                            // whatever migration left in place.
                            migrationProgress();
                        }

                        // The database is created only when the file is missing. A failed create
                        // closes the connection, shuts the application down and exits the process.
                        if ((!System.IO.File.Exists(Constant.dbFile)) && 
                            (StatusDatabase.CreateDatabase(Constant.dbFile) == false))
                        {
                            MessageBox.Show((string)TryFindResource("msgCreateDbFailed"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            StatusDatabase.closeDbConnection();
                            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                            Environment.Exit(0);

                            return;
                        }
                        
                        StatusDatabase.initDbConnection(Constant.dbFile);
                        Log.Write(LogLevel.AllInfo, "Finish initialize, data directory: {0}", Constant.appPath);

                        // Without an account file there is nothing to log in with, so setup starts
                        // at the account page.
                        if (false == Settings.AccountFileExist())
                        {
                            _nStatus = RunningStatus.SettingAccount;
                            break;
                        }

                        // The profile and store are loaded only when the saved account names a
                        // profile; a failure leads to the error page with a retry.
                        if ((Settings.account != null) && (Settings.account.sProfile != null))
                        {
                            if(!RDOUtil.loadProfileAndStore(Settings.account.sProfile, Settings.account.sStore))
                            {
                                _pageError.msg = (string)TryFindResource("msgStoreFail");
                                _pageError.retryCallback = new retryCallback(btnNext_Click);
                                _nStatus = RunningStatus.InitRDOError;
                                break;
                            }
                        }

                        checkRunAtStartup();

                        // PASSWORD_EXPIRE leads to the password page, and the two API errors lead
                        // to the error page with different messages. Any other result, success
                        // included, goes on to check the sync settings.
                        switch (M2KUtil.login())
                        {
                            case M2KErrorNum.PASSWORD_EXPIRE:
                                _pagePassword.retryCallback = new retryCallback(btnNext_Click);
                                _nStatus = RunningStatus.SettingPassword;
                                break;
                            case M2KErrorNum.API_REQUEST_ERROR:
                                _pageError.msg = (string)TryFindResource("msgConnectionError");
                                _pageError.retryCallback = new retryCallback(btnNext_Click);
                                _nStatus = RunningStatus.InitRDOError;
                                break;
                            case M2KErrorNum.API_RESPONSE_ERROR:
                                _pageError.msg = (string)TryFindResource("msgLoginError");
                                _pageError.retryCallback = new retryCallback(btnNext_Click);
                                _nStatus = RunningStatus.InitRDOError;
                                break;
                            default:
                                // Invalid sync data sends the user to the sync setup page;
                                // otherwise the app enters normal sync.
                                if (Settings.syncData.Validate() == false)
                                {
                                    _nStatus = RunningStatus.SettingSync;
                                    break;
                                }

                                _nStatus = RunningStatus.Sync;
                                break;
                        }
                        break;

                    case RunningStatus.SettingPassword:
                        // The login is retried with whatever the password page stored.
                        // PASSWORD_EXPIRE leaves the status unchanged, so the password page stays;
                        // success saves the account settings first.
                        switch (M2KUtil.login())
                        {
                            case M2KErrorNum.PASSWORD_EXPIRE:
                                break;
                            case M2KErrorNum.API_REQUEST_ERROR:
                                _pageError.msg = (string)TryFindResource("msgConnectionError");
                                _pageError.retryCallback = new retryCallback(btnNext_Click);
                                _nStatus = RunningStatus.InitRDOError;
                                break;
                            case M2KErrorNum.API_RESPONSE_ERROR:
                                _pageError.msg = (string)TryFindResource("msgLoginError");
                                _pageError.retryCallback = new retryCallback(btnNext_Click);
                                _nStatus = RunningStatus.InitRDOError;
                                break;
                            default:
                                Settings.save(Settings.type.ACCOUNT);

                                if (Settings.syncData.Validate() == false)
                                {
                                    _nStatus = RunningStatus.SettingSync;
                                    break;
                                }

                                _nStatus = RunningStatus.Sync;
                                break;
                        }
                        break;

                    case RunningStatus.SettingAccount:
                        // A changed profile, account or host drops the local calendars before the
                        // login, as the main page's account change does.
                        if (_bCleanOutlook)
                        {
                            RDOUtil.removeAllM2KCalendar();
                        }

                        // Only SUCCESS moves on; any other result shows a message and leaves the
                        // status at SettingAccount, so the account page is shown again.
                        switch (M2KUtil.login())
                        {
                            case M2KErrorNum.SUCCESS:
                                // The email is taken from the session string. The part before the
                                // first ':' is split at its first '.' into two pieces, and the
                                // second piece is the email. For a session of the form P.E:R, the
                                // result is E.
                                var segments = M2KUtil.session.Split(':');
                                if (segments.Length < 1 || string.IsNullOrWhiteSpace(segments[0]))
                                {
                                    MessageBox.Show((string)TryFindResource("msgLoginFail"));
                                    break;
                                }

                                var sessionSegments = segments[0].Split(".".ToCharArray(), 2);
                                if (sessionSegments.Length < 2 || string.IsNullOrWhiteSpace(sessionSegments[1]))
                                {
                                    MessageBox.Show((string)TryFindResource("msgLoginFail"));
                                    break;
                                }

                                string email = sessionSegments[1];
                                try
                                {
                                    // The MailAddress constructor throws on a malformed address,
                                    // and any exception here counts as a failed login.
                                    new MailAddress(email);
                                }
                                catch
                                {
                                    MessageBox.Show((string)TryFindResource("msgLoginFail"));
                                    break;
                                }
                                // When the email changes, the previous sEmail value is moved into
                                // sEmployeeID before the new email is stored.
                                if (Settings.account.sEmail != email)
                                {
                                    Settings.account.sEmployeeID = Settings.account.sEmail;
                                    Settings.account.sEmail = email;
                                }

                                Settings.save(Settings.type.ACCOUNT);
                                
                                // Applies the run-at-startup setting through the tray handler.
                                App.iconHandler.setRunStartup(Settings.conf.bRunStartup);
                                Log.Write(LogLevel.AllInfo, "Finish setting of account");
                                _nStatus = RunningStatus.SettingSync;
                                break;
                            default:
                                MessageBox.Show((string)TryFindResource("msgLoginFail"));
                                break;
                        }
                        break;

                    case RunningStatus.SettingSync:
                        // The sync settings were already saved by PageSyncTab, so this step only
                        // advances to Sync.
                        Log.Write(LogLevel.AllInfo, "Finish setting of sync calendar");

                        _nStatus = RunningStatus.Sync;
                        break;
                }
            }
            catch (Exception ex) 
            {
                // Any exception ends on the error page with the full exception text and a retry
                // that restarts through btnNext_Click.
                Log.Write(LogLevel.Error, "init worker run failed, exception: {0}", ex.ToString());
                _nStatus = RunningStatus.InitRDOError;
                _pageError.msg = (string)TryFindResource("msgUnknownError") + ex.ToString();
                _pageError.retryCallback = new retryCallback(btnNext_Click);
            }
        }

        /// <summary>
        /// Runs on the UI thread after every worker step. It creates the tray handler and starts
        /// log cleanup once. In Sync it applies the server configuration. It then restarts both
        /// sync countdowns, starts the timer if it isn't running, renders the page and decides what
        /// happens next for the new status.
        /// </summary>
        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (App.iconHandler == null)
            {
                App.iconHandler = new NotifyIconHandler(this);
            }

            // async delete log files
            if (_bDeleteLog == true)
            {
                bwDeleteLog = new BackgroundWorker();
                bwDeleteLog.DoWork += (s, o) => Log.deleteExpiredLog();
                bwDeleteLog.RunWorkerAsync();
                _bDeleteLog = false;
            }

            // normal sync?
            if (_nStatus == RunningStatus.Sync)
            {
                M2KUtil.setConfByServer();
                App.iconHandler.hideMenuItem();
            }

            // Both last-sync times are reset after every step, so the next scheduled calendar and
            // contact syncs are a full interval away.
            tCalendarLastSync = DateTime.Now;
            tContactLastSync = DateTime.Now;

            if (Settings.conf.bDelayContactSync == true)
            {
                // A random contact delay replaces the interval: Next(0, 10800) gives 0 to 10799
                // seconds, that is, up to just under three hours from now.
                tDelayContactSync = DateTime.Now.AddSeconds((new Random()).Next(0, 3 * 60 * 60));
            }

            if (timer == null)
            {
                timer = new DispatcherTimer();
                // One-second ticks drive the countdown text and the scheduled syncs and retries.
                timer.Interval = new TimeSpan(0, 0, 1);
                timer.Tick += Tick;
                timer.Start();

            }

            RenderPage();

            // auto sync error
            if (_nStatus == RunningStatus.InitRDOError || _nStatus == RunningStatus.SettingPassword)
            {
                // The window is shown once, when the retry count reaches the configured limit. The
                // count keeps rising after that, so it isn't shown again, and Tick performs the
                // retry itself once the countdown ends.
                if (_nRetryCount == Settings.conf.nRetryCount)
                {
                    Visibility = Visibility.Visible;
                }
                _nRetryCount++;
                return;
            }
            else if (_nStatus == RunningStatus.Sync)
            {
                // From now on, retries from the password and error pages run a sync instead of
                // setup. The first sync includes contacts only when no delay is configured and the
                // contact interval index lies inside the interval table.
                _pagePassword.retryCallback = new retryCallback(Sync);
                _pageError.retryCallback = new retryCallback(Sync);
                _pageMain.sync(!Settings.conf.bDelayContactSync && Settings.conf.nContactSyncIntervalIndex < Constant.contactSyncInterval.Length, false);
            }
            else if (timer != null)
            {
                // The setup states don't need the countdown, so the timer is stopped and dropped;
                // the next completion creates a new one.
                timer.Stop();
                timer = null;
            }
        }

        /// <summary>
        /// Each second it takes the sooner of the calendar and contact deadlines. For example, with
        /// a calendar interval of 30 minutes, a last sync 29 minutes ago and no contact deadline,
        /// ts_s is about 60. While that is positive, the error and password pages show the
        /// countdown. Once it reaches zero, an error or password state reruns the worker, and Sync
        /// calls PageMain.sync with contacts included only if their own deadline has passed.
        /// </summary>
        void Tick(object sender, EventArgs e)
        {
            TimeSpan ts_m = tCalendarLastSync.AddMinutes(Constant.calendarSyncInterval[Settings.conf.nCalendarSyncIntervalIndex]) - DateTime.Now;
            TimeSpan ts_h = GetContactTimeSpan();
            double ts_s = Math.Min(ts_m.TotalSeconds, ts_h.TotalSeconds);

            if (ts_s > 0)
            {
                // The remaining seconds are rounded to the nearest whole number for display.
                string msg = string.Format((string)TryFindResource("labelRetryStr"), Convert.ToInt32(ts_s));
                _pageError.txtRetryInfo.Text = msg;
                _pagePassword.txtRetryInfo.Text = msg;
            }
            else if (_nStatus == RunningStatus.InitRDOError || _nStatus == RunningStatus.SettingPassword)
            {
                // A step already running is not started again.
                if (bw.IsBusy == true)
                {
                    return;
                }
                MainFrame.Navigate(new PageLoading());
                bw.RunWorkerAsync();
            }
            else if (_nStatus == RunningStatus.Sync)
            {
                _pageMain.sync(ts_h.TotalSeconds <= 0, true);
            }
        }

        /// <summary>
        /// Retry callback in the Sync state: syncs at once and includes contacts only if their
        /// deadline has passed. It passes false as the second argument, where Tick passes true.
        /// </summary>
        void Sync(object sender, RoutedEventArgs e)
        {
            _pageMain.sync(GetContactTimeSpan().TotalSeconds <= 0, false);
        }

        /// <summary>
        /// The delay time takes priority. Otherwise the interval in hours from the table is added
        /// to the last contact sync, as in a 24-hour interval with the last sync 1 hour ago, which
        /// gives 23 hours. If the index lies outside the table, MaxValue minus now leaves a huge
        /// positive span, so contacts are never due.
        /// </summary>
        TimeSpan GetContactTimeSpan()
        {
            DateTime dt = DateTime.MaxValue;

            if (tDelayContactSync != DateTime.MaxValue)
            {
                dt = tDelayContactSync;
            }
            else if (Settings.conf.nContactSyncIntervalIndex < Constant.contactSyncInterval.Length)
            {
                dt = tContactLastSync.AddHours(Constant.contactSyncInterval[Settings.conf.nContactSyncIntervalIndex]);
            }

            return dt - DateTime.Now;
        }

        /// <summary>
        /// Shows the page for the current status. The setup states make the window visible. Sync
        /// navigates to the main page only when the window is already visible, so a startup that
        /// goes straight to Sync stays hidden in the tray. The error and password pages hide Next
        /// because they carry their own retry callback.
        /// </summary>
        private void RenderPage()
        {
            switch (_nStatus)
            {
                case RunningStatus.InitRDOError:
                    MainFrame.Navigate(_pageError);
                    btnNext.Visibility = Visibility.Collapsed;
                    break;

                case RunningStatus.SettingPassword:
                    MainFrame.Navigate(_pagePassword);
                    btnNext.Visibility = Visibility.Collapsed;
                    break;

                case RunningStatus.SettingAccount:
                    Visibility = Visibility.Visible;
                    // A new PageAccount is built each time and given the window by ref.
                    MainFrame.Navigate(new PageAccount(ref _stSelf));
                    btnNext.Visibility = Visibility.Visible;
                    btnNext.IsEnabled = true;
                    break;

                case RunningStatus.SettingSync:
                    Visibility = Visibility.Visible;
                    // The sync tab takes btnNext_Click as its callback in place of the Next
                    // button.
                    MainFrame.Navigate(new PageSyncTab(btnNext_Click));
                    btnNext.Visibility = Visibility.Collapsed;
                    break;

                case RunningStatus.Sync:
                    if (Visibility == Visibility.Visible)
                    {
                        MainFrame.Navigate(_pageMain);
                        btnNext.Visibility = Visibility.Collapsed;
                    }
                    break;

                default:
                    break;
            }
        }

        public void GoPagePassword()
        {
            MainFrame.Navigate(_pagePassword);
        }

        public void GoPageError(string msg)
        {
            // Only the message changes here; the page keeps whatever retry callback was last set
            // on it.
            _pageError.msg = msg;
            MainFrame.Navigate(_pageError);
        }

        /// <summary>
        /// Keeps a shortcut in the user's Startup folder in line with bRunStartup. It deletes the
        /// shortcut when the setting is off and creates one only when none exists, so an existing
        /// shortcut is never rewritten.
        /// </summary>
        public void checkRunAtStartup()
        {
            // create/delete startup shortcut
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\OutlookSync.lnk";

            if (Settings.conf.bRunStartup == false)
            {
                Util.deleteFile(path);
                return;
            }

            if (Util.CheckFileExist(path))
            {
                return;
            }

            createSelfLnkFile(path);
        }

        private void createSelfLnkFile(string path)
        {
            // Uses the Windows Script Host COM object. The shortcut targets the running assembly,
            // uses its folder as the working directory, and passes the argument "startup".
            WshShell wsh = new WshShell();
            IWshShortcut shortcut = (IWshShortcut)wsh.CreateShortcut(path);

            string appPath = Assembly.GetExecutingAssembly().Location;
            shortcut.TargetPath = appPath;
            shortcut.WorkingDirectory = Path.GetDirectoryName(appPath);
            shortcut.Arguments = "startup";
            shortcut.Save();
        }

        public void RealClose()
        {
            // Sets the flag first, so MainWindow_Closing lets this close through.
            _bForceShutdown = true;
            Close();
        }

        public void GoToAccountPage()
        {
            // Switches to the account step and renders it without running the worker; Ctrl+Alt+D
            // reaches it through Window_KeyDown.
            _nStatus = RunningStatus.SettingAccount;
            RenderPage();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) && e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                if (e.Key == Key.D)
                {
                    GoToAccountPage();
                }
            }
        }

        public PageAccount PageAccountInstance => MainFrame.Content as PageAccount;

        /// <summary>
        /// Determine data migrate
        /// </summary>
        /// <returns>need or not migrate</returns>
        private bool checkMigration()
        {
            // list files in directory
            var files = Directory.GetFiles(Constant.appPath, "*", SearchOption.TopDirectoryOnly)
                            .Select(Path.GetFileName)
                            .ToArray();

            // check whether contain old data files
            var hasMapIDFile = files.Any(f => f.Contains(Path.GetFileName(Constant.mapIDFile)));
            // The check is a substring match on file names in the top-level data folder, so any
            // file whose name contains an old file's name counts.
            var hasContactSyncStatusFile = files.Any(f => f.Contains(Path.GetFileName(Constant.contactSyncStatusFile)));

            // Either old file on its own triggers migration.
            if (!hasMapIDFile && !hasContactSyncStatusFile)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the worker thread during init. It asks the dispatcher whether the main window is
        /// visible. If it is, a modal ProgressDialog runs on the UI thread, and any result other
        /// than true ends the process. If not, MigrationManager.Run runs right here while a tray
        /// icon shows the percentage. Any exception is only logged, and init goes on to the
        /// database check.
        /// </summary>
        private void migrationProgress()
        {
            try
            {
                bool showUI = false;
                // The window's visibility can only be read on the UI thread, so the value is
                // fetched through Invoke.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    showUI = Application.Current.MainWindow?.IsVisible ?? false;
                });

                if (showUI)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var dlg = new ProgressDialog
                        {
                            Owner = Application.Current.MainWindow   // 確保置中於主視窗
                        };
                        var result = dlg.ShowDialog();
                        if (result != true)
                        {
                            MessageBox.Show((string)TryFindResource("msgMigrateFailed"));
                            Application.Current.Shutdown();
                            Environment.Exit(0);
                        }
                    });
                }
                else
                {
                    // 產生 Tray Icon
                    var icon = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = new System.Drawing.Icon(@"./image/outlook-sync.ico"),
                        Text = "Migrating… 0 %",
                        Visible = true
                    };

                    // The icon is hidden and disposed when progress reports 100.
                    bool ok = MigrationManager.Run(new Progress<int>(percent =>
                    {
                        icon.Text = $"Data migrating… {percent} %";
                        if (percent == 100)
                        {
                            icon.Visible = false;
                            icon.Dispose();
                        }

                    }));

                    // On failure, the icon is removed and the application shuts down before the
                    // process exits.
                    if (!ok)
                    {
                        icon.Text = "Migration failed";
                        MessageBox.Show((string)TryFindResource("msgMigrateFailed"));
                        icon.Visible = false;
                        icon.Dispose();
                        Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and otherwise swallowed, so startup continues.
                Log.Write(LogLevel.Error, "Migration error: {0}", e.ToString());
            }
        }
    }
}
