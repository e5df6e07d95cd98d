/*
 * Builds the tray icon and its context menu, and routes each menu click to a change in the saved
 * configuration, the main window or an outside tool. Every label is set by a small delegate kept
 * in setTextFuncList, so update() can re-read all texts from the window's resources without
 * rebuilding the menu. Most toggle handlers flip their item's check mark, copy it into
 * Settings.conf and call Settings.save. Other handlers stop or start the window's timer, or launch
 * a helper program and then close the window through RealClose. hideMenuItem hides the items whose
 * setting keys appear in M2KUtil.forceConfList.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Utility;

namespace OutlookSync
{
    /// <summary>
    /// Owns one NotifyIcon bound to one MainWindow; the menu is built once, in the constructor.
    /// </summary>
    public class NotifyIconHandler
    {
        private NotifyIcon icon;
        private MainWindow window;
        /// <summary>
        /// Signature of the label setters; each one writes a single menu item's Text when invoked.
        /// </summary>
        private delegate void setTextFunc();
        /// <summary>
        /// Holds the setters in the order they were added, so update() refreshes them in that same
        /// order.
        /// </summary>
        private List<setTextFunc> setTextFuncList;
        /// <summary>
        /// Kept as a field, unlike the other items, because setRunStartup changes its check mark
        /// outside Initialize.
        /// </summary>
        private MenuItem itemRunStartup;
        /// <summary>
        /// Maps configuration key names to their menu items; hideMenuItem looks items up by these
        /// keys.
        /// </summary>
        private Dictionary<string, MenuItem> menuItemList = new Dictionary<string, MenuItem>();
        public NotifyIconHandler(MainWindow window)
        {
            this.window = window;
            Initialize();
        }
        private void Initialize()
        {
            // If an icon already exists it is hidden and disposed first, so the tray never keeps a
            // second icon.
            if (icon != null)
            {
                icon.Visible = false;
                icon.Dispose();
                icon = null;
            }
            // The relative image path is resolved against the process's current directory.
            icon = new NotifyIcon
            {
                Icon = new Icon("./image/outlook-sync.ico"),
                Text = "Mail2000 Outlook Sync " + Constant.version,
            };
            ContextMenu c = new ContextMenu();
            setTextFuncList = new List<setTextFunc>();

            //  Define show window function
            MenuItem itemShowWindow = new MenuItem();
            // The delegate captures the item and looks up its text only when invoked; if
            // TryFindResource returns a non-string or nothing, the label is set to null.
            setTextFuncList.Add(delegate
            {
                itemShowWindow.Text = (window.TryFindResource("msgShowMainWindow") as string);
            });
            itemShowWindow.Index = 1;
            itemShowWindow.Click += new EventHandler(showWindow);

            //  Define pause function
            MenuItem itemPause = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemPause.Text = (window.TryFindResource("msgSyncPause") as string);
            });
            itemPause.Click += new EventHandler(pauseSync);

            //  Define calendar sync interval function
            MenuItem itemSetInterval = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemSetInterval.Text = (window.TryFindResource("msgCalendarSyncInterval") as string);
            });

            //  Define encrypted connection function
            MenuItem itemEncryptedConnection = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemEncryptedConnection.Text = (window.TryFindResource("msgEnforceEncryptedConnection") as string);
            });
            itemEncryptedConnection.Click += new EventHandler(setEncryptedConnection);
            // Check marks start from the saved configuration, so the menu matches the stored
            // settings when it appears.
            itemEncryptedConnection.Checked = Settings.conf.bEncryptedConnectionMode;

            //  calendar sync interval
            for (int i = 0; i < Constant.calendarSyncInterval.Length; i++)
            {
                // One submenu item is created per entry in Constant.calendarSyncInterval; only the
                // item whose position equals the saved index starts checked.
                MenuItem itemInterval = new MenuItem();
                itemInterval.Click += new EventHandler(setInterval);
                itemInterval.Checked = (i == Settings.conf.nCalendarSyncIntervalIndex);
                itemInterval.Index = i;
                // The label reads its interval through Index, the item's position in the submenu,
                // which matches i because items are added in loop order; with entries {1, 5} the
                // first reads "1 " plus msgMinute and the second "5 " plus msgMinutes.
                setTextFuncList.Add(delegate
                {
                    int interval = Constant.calendarSyncInterval[itemInterval.Index];
                    string msgKey = (interval == 1) ? "msgMinute" : "msgMinutes";
                    itemInterval.Text = interval + " " + (window.TryFindResource(msgKey) as string);
                });
                itemSetInterval.MenuItems.Add(itemInterval);
            }

            //  Add contact sync interval menu 
            MenuItem itemSetContactInterval = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemSetContactInterval.Text = (window.TryFindResource("msgContactSyncInterval") as string);
            });

            //  contact sync interval
            for (int i = 0; i <= Constant.contactSyncInterval.Length; i++)
            {
                // The loop runs Length + 1 times; the extra last item stands for manual sync, so
                // with three intervals, positions 0 to 2 show hours and position 3 shows
                // msgManual.
                MenuItem itemInterval = new MenuItem();
                itemInterval.Click += new EventHandler(setContactInterval);
                itemInterval.Checked = (i == Settings.conf.nContactSyncIntervalIndex);
                itemInterval.Index = i;
                setTextFuncList.Add(delegate
                {
                    // Only the extra item has an Index equal to Length, so it alone takes the
                    // manual label; this check also keeps it from indexing past the array.
                    if (itemInterval.Index == Constant.contactSyncInterval.Length)
                    {
                        itemInterval.Text = (window.TryFindResource("msgManual") as string);
                    }
                    else
                    {
                        int interval = Constant.contactSyncInterval[itemInterval.Index];
                        string msgKey = (interval == 1) ? "msgHour" : "msgHours";
                        itemInterval.Text = interval + " " + (window.TryFindResource(msgKey) as string);
                    }
                });
                itemSetContactInterval.MenuItems.Add(itemInterval);
            }

            //  Add run startup menu 
            itemRunStartup = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemRunStartup.Text = (window.TryFindResource("msgRunAtStartup") as string);
            });
            itemRunStartup.Click += new EventHandler(runStartup);
            itemRunStartup.Checked = Settings.conf.bRunStartup;

            //  Add debug mode menu
            MenuItem itemDebug = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemDebug.Text = (window.TryFindResource("msgDebug") as string);
            });
            itemDebug.Click += new EventHandler(setLogLevel);
            itemDebug.Checked = Settings.conf.nLogLevel == LogLevel.DEBUG;

            //  Add open the log file menu
            MenuItem itemOpenLog = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemOpenLog.Text = (window.TryFindResource("msgOpenLog") as string);
            });
            itemOpenLog.Click += new EventHandler(openLog);

            //  Add menu to scan PST file
            MenuItem itemOpenScanPST = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemOpenScanPST.Text = (window.TryFindResource("msgOpenScanPST") as string);
            });
            itemOpenScanPST.Click += new EventHandler(openScanPST);

            //  Add menu to clean up database
            MenuItem itemOpenAccCleaner = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemOpenAccCleaner.Text = (window.TryFindResource("msgOpenAccCleaner") as string);
            });
            itemOpenAccCleaner.Click += new EventHandler(openAccCleaner);

            //  Add compatibility mode menu
            MenuItem itemCompatibility = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemCompatibility.Text = (window.TryFindResource("msgCompatibility") as string);
            });
            itemCompatibility.Click += new EventHandler(setCompatibility);
            itemCompatibility.Checked = Settings.conf.bCompatibilityMode;

            //  Add permission notification menu
            MenuItem itemPermissionNotification = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemPermissionNotification.Text = (window.TryFindResource("msgPermissionNotification") as string);
            });
            itemPermissionNotification.Click += new EventHandler(setPermissionNotification);
            // bNotificationMode is nullable, and a setting that was never stored shows as checked.
            itemPermissionNotification.Checked = Settings.conf.bNotificationMode ?? true;

            //  Add exit function menu
            MenuItem itemExitWindow = new MenuItem();
            setTextFuncList.Add(delegate
            {
                itemExitWindow.Text = (window.TryFindResource("msgExit") as string);
            });
            itemExitWindow.Click += new EventHandler(exitWindow);

            //  Add all mounted menu 
            c.MenuItems.Add(itemShowWindow);
            c.MenuItems.Add(itemPause);
            c.MenuItems.Add(itemSetInterval);
            c.MenuItems.Add(itemSetContactInterval);
            c.MenuItems.Add(itemRunStartup);
            c.MenuItems.Add(itemDebug);
            c.MenuItems.Add(itemOpenLog);
            c.MenuItems.Add(itemOpenScanPST);
            c.MenuItems.Add(itemOpenAccCleaner);
            c.MenuItems.Add(itemCompatibility);
            c.MenuItems.Add(itemPermissionNotification);
            c.MenuItems.Add(itemEncryptedConnection);
            c.MenuItems.Add(itemExitWindow);
            // Labels are filled only after every submenu item is attached, because the interval
            // labels depend on each item's position in its submenu.
            update();

            // Only these five items can be hidden by hideMenuItem; their keys must match the names
            // used in M2KUtil.forceConfList.
            menuItemList.Add("nSyncIntervalIndex", itemSetInterval);
            menuItemList.Add("nContactSyncIntervalIndex", itemSetContactInterval);
            menuItemList.Add("bCompatibilityMode", itemCompatibility);
            menuItemList.Add("bNotificationMode", itemPermissionNotification);
            menuItemList.Add("bEncryptedConnectionMode", itemEncryptedConnection);

            icon.ContextMenu = c;
            // Double-clicking the tray icon opens the window the same way as the first menu item.
            icon.DoubleClick += new EventHandler(showWindow);
            icon.Visible = true;
            // Hides the tray icon once the main window closes, so it does not linger in the tray.
            window.Closed += delegate
            {
                icon.Visible = false;
            };
        }
        /// <summary>
        /// Runs every label setter, so all texts reflect the window's resources as they are at the
        /// moment of the call.
        /// </summary>
        public void update()
        {
            foreach (var item in setTextFuncList)
            {
                item();
            }
        }
        /// <summary>
        /// Shows the window, restores it from the minimized state, then brings it to the front.
        /// </summary>
        private void showWindow(object sender, EventArgs e)
        {
            window.Show();
            window.WindowState = System.Windows.WindowState.Normal;
            window.Activate();
        }
        /// <summary>
        /// The setting is saved even when no host is configured; only the live URI update depends
        /// on a host being stored.
        /// </summary>
        private void setEncryptedConnection(object sender, EventArgs e)
        {
            MenuItem s = (sender as MenuItem);
            s.Checked = !s.Checked;
            Settings.conf.bEncryptedConnectionMode = s.Checked;
            Settings.save(Settings.type.Configuration);
            // Without a stored host there is no URI to rewrite, so the toggle only changes the
            // saved setting.
            if (Settings.account.sHost == null)
            {
                return;
            }
            if (s.Checked)
            {
                M2KUtil.enforceUriToHttps();
            }
            else
            {
                // Turning enforcement off rebuilds the URI from the stored host string, dropping
                // any forced HTTPS scheme.
                M2KUtil.uri = new Uri(Settings.account.sHost);
            }
        }
        /// <summary>
        /// Pausing is not saved to the configuration; it stops the window's timer and swaps in a
        /// grey icon, and unpausing restarts the timer and restores the normal icon.
        /// </summary>
        private void pauseSync(object sender, EventArgs e)
        {
            // With no timer there is nothing to pause, so the check mark stays unchanged.
            if (window.timer == null)
            {
                return;
            }
            (sender as MenuItem).Checked = !(sender as MenuItem).Checked;
            // The current icon is kept so it can be disposed after the new one is assigned.
            Icon oldIcon = icon.Icon;
            if ((sender as MenuItem).Checked)
            {
                window.timer.Stop();
                icon.Icon = new Icon("./image/outlook-sync-grey.ico");
            }
            else
            {
                window.timer.Start();
                icon.Icon = new Icon("./image/outlook-sync.ico");
            }
            // The replaced icon is no longer shown, so its handle is released.
            oldIcon.Dispose();
        }
        /// <summary>
        /// Same toggle-and-save pattern as the compatibility item, applied to the notification
        /// setting.
        /// </summary>
        private void setPermissionNotification(object sender, EventArgs e)
        {
            MenuItem s = (sender as MenuItem);
            s.Checked = !s.Checked;
            Settings.conf.bNotificationMode = s.Checked;
            Settings.save(Settings.type.Configuration);
        }
        /// <summary>
        /// Stores the clicked item's position as the calendar interval index, then clears every
        /// sibling and checks the clicked one, so exactly one interval stays checked.
        /// </summary>
        private void setInterval(object sender, EventArgs e)
        {
            MenuItem item = (sender as MenuItem);
            Settings.conf.nCalendarSyncIntervalIndex = item.Index;
            Settings.save(Settings.type.Configuration);
            foreach (MenuItem IntervalItem in (item.Parent as MenuItem).MenuItems)
            {
                IntervalItem.Checked = false;
            }
            item.Checked = true;
            Log.Write(LogLevel.Info, "Change calendar interval of sync to " + item.Text);
        }
        /// <summary>
        /// Works like setInterval; choosing the manual item stores contactSyncInterval.Length as
        /// the saved index.
        /// </summary>
        private void setContactInterval(object sender, EventArgs e)
        {
            MenuItem s = (sender as MenuItem);
            Settings.conf.nContactSyncIntervalIndex = s.Index;
            Settings.save(Settings.type.Configuration);
            foreach (MenuItem IntervalItem in (s.Parent as MenuItem).MenuItems)
            {
                IntervalItem.Checked = false;
            }
            s.Checked = true;
            Log.Write(LogLevel.Info, "Change contact interval of sync to " + s.Text);
        }
        /// <summary>
        /// The new state is the inverse of the item's current check mark; setRunStartup applies it
        /// to the menu, the configuration and the window.
        /// </summary>
        private void runStartup(object sender, EventArgs e)
        {
            bool check = !(sender as MenuItem).Checked;
            setRunStartup(check);
            // The null-conditional chain yields null when the window or the account page is
            // missing, so the page checkbox is updated only when that page is loaded and its
            // checkbox exists.
            if (window?.PageAccountInstance?.IsLoaded == true && window.PageAccountInstance.checkRunAtStartup != null)
            {
                window.PageAccountInstance.updateUI(check);
            }
        }
        private void setLogLevel(object sender, EventArgs e)
        {
            (sender as MenuItem).Checked = !(sender as MenuItem).Checked;
            // The debug item switches between DEBUG and Info only. Any other stored level is
            // replaced with Info on the first toggle.
            Log.Level = (sender as MenuItem).Checked ? LogLevel.DEBUG : LogLevel.Info;
            // The chosen level is stored with the configuration, and Initialize reads it to set
            // the item's initial check mark.
            Settings.conf.nLogLevel = Log.Level;
            Settings.save(Settings.type.Configuration);
        }
        /// <summary>
        /// Only the current day's log is opened: the path is the base log path plus the local date
        /// in ".yyyyMMdd" form.
        /// </summary>
        private void openLog(object sender, EventArgs e)
        {
            string path = Log.getLogFilePath() + DateTime.Now.ToString(".yyyyMMdd");
            if (File.Exists(path))
            {
                Process.Start("notepad.exe", path);
            }
            else
            {
                System.Windows.MessageBox.Show(window.TryFindResource("msgLogNotExist") as string);
            }
        }
        /// <summary>
        /// After a Yes confirmation, searches ten fixed paths, each Program Files folder combined
        /// with each Office folder name, with the x86 folder tried first, and launches the first
        /// SCANPST.EXE found.
        /// </summary>
        private void openScanPST(object sender, EventArgs e)
        {
            if (System.Windows.MessageBox.Show((window.TryFindResource("msgScanPSTConfirm") as string), "", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No) return;
            string[] pfArray = { "Program Files (x86)", "Program Files" };
            string[] officeVersion = { "Office12", "Office14", "Office15", "Office16", "root\\Office16" };
            foreach (string pf in pfArray)
            {
                foreach (string ov in officeVersion)
                {
                    string filePath = $@"C:\{pf}\Microsoft Office\{ov}\SCANPST.EXE";
                    if (File.Exists(filePath))
                    {
                        // The PST path is looked up only once the tool is found; if it is null the
                        // tool still starts, just without the clipboard copy and note.
                        var pstPath = RDOUtil.GetPstPath();
                        if (pstPath != null)
                        {
                            System.Windows.Clipboard.SetText(pstPath);
                            System.Windows.MessageBox.Show(string.Format((window.TryFindResource("msgScanPSTNote") as string), pstPath));
                        }
                        Process.Start(filePath);
                        // The application closes right after the tool is launched.
                        window.RealClose();
                        return;
                    }
                }
            }
            System.Windows.MessageBox.Show(window.TryFindResource("msgScanPSTNotFound") as string);
        }
        /// <summary>
        /// Asks for confirmation, then checks that the file at Constant.pathAccCleaner exists
        /// before launching it.
        /// </summary>
        private void openAccCleaner(object sender, EventArgs e)
        {
            if (System.Windows.MessageBox.Show((window.TryFindResource("msgAccCleanerConfirm") as string), "", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No) return;
            string filePath = Constant.pathAccCleaner;
            if(!File.Exists(filePath))
            {
                System.Windows.MessageBox.Show(window.TryFindResource("msgAccCleanerNotFound") as string);
                return;
            }
            // RealClose sits after Process.Start inside the try block, so a failed launch is
            // logged and the application stays open.
            try
            {
                Process.Start(filePath);
                window.RealClose();
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, "Open AccCleaner failed, exception: {0}", ex.ToString());
            }
        }
        /// <summary>
        /// Flips the check mark, stores it as the compatibility setting and saves the
        /// configuration.
        /// </summary>
        private void setCompatibility(object sender, EventArgs e)
        {
            MenuItem s = (sender as MenuItem);
            s.Checked = !s.Checked;
            Settings.conf.bCompatibilityMode = s.Checked;
            Settings.save(Settings.type.Configuration);
        }
        private void exitWindow(object sender, EventArgs e)
        {
            // Closes the application through RealClose, the same call used after launching a
            // helper tool.
            window.RealClose();
        }
        /// <summary>
        /// Hides each mapped item whose key appears in M2KUtil.forceConfList; this method never
        /// makes an item visible again.
        /// </summary>
        public void hideMenuItem()
        {
            foreach (string key in menuItemList.Keys) {
                if (M2KUtil.forceConfList.Contains(key))
                {
                    menuItemList[key].Visible = false;
                }
            }
        }
        /// <summary>
        /// Sets the run-at-startup check mark on App.iconHandler's item, saves the value, then
        /// calls the window's checkRunAtStartup.
        /// </summary>
        public void setRunStartup(bool isChecked)
        {
            App.iconHandler.itemRunStartup.Checked = isChecked;
            Settings.conf.bRunStartup = isChecked;
            Settings.save(Settings.type.Configuration);
            window.checkRunAtStartup();
        }
    }
}
