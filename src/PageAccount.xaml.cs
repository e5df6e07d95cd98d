/*
 * Account settings page: it loads the saved account into its fields, checks each field as focus
 * leaves it, and writes the values back to Settings.account when saveSetting is called. On Loaded
 * it fills the language combo from Constant.languages and the profile combo from the Outlook
 * profiles read through Redemption, then selects the saved values. Changing the language combo
 * swaps the application's merged resource dictionaries and relabels this page and the main
 * window's Next button. saveSetting runs checkParams first and, for an already validated account,
 * checkStatus, which raises bNeedReload and bNeedRelogin for the caller to act on.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net.Mail;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using Redemption;
using Utility;

namespace OutlookSync
{
    /// <summary>
    /// PageAccount.xaml 的互動邏輯
    /// </summary>
    public partial class PageAccount : System.Windows.Controls.Page
    {
        /// <summary>
        /// Read live from the checkbox; a null (indeterminate) IsChecked counts as false.
        /// </summary>
        public bool bRememberPass => checkRememberPass.IsChecked == true;
        /// <summary>
        /// Set by checkStatus when the profile, account or host changed; reset to false on every
        /// Loaded.
        /// </summary>
        public bool bNeedReload;
        /// <summary>
        /// Set by checkStatus when the account, host or password changed; reset to false on every
        /// Loaded.
        /// </summary>
        public bool bNeedRelogin;
        MainWindow _stMain;
        /// <summary>
        /// The main window is kept so the page can relabel its Next button and close it when no
        /// Outlook profile exists.
        /// </summary>
        public PageAccount(ref MainWindow stMain)
        {
            InitializeComponent();
            Initialize();
            _stMain = stMain;
        }

        /// <summary>
        /// Only wires event handlers, so it can run before _stMain is assigned.
        /// </summary>
        public void Initialize()
        {
            tbAccount.LostFocus += tbAccount_LostFocus;
            tbHost.LostFocus += tbHost_LostFocus;
            pbPasswd.LostFocus += pbPasswd_LostFocus;
            comboProfile.LostFocus += comboProfile_LostFocus;
            comboLang.LostFocus += comboLang_LostFocus;
            this.Loaded += PageAccount_Loaded;
        }

        private void comboLang_LostFocus(object sender, RoutedEventArgs e)
        {
            if (comboLang.SelectedIndex >= 0)
            {
                comboLang.BorderBrush = getNormalBorder();
            }
        }

        private void comboProfile_LostFocus(object sender, RoutedEventArgs e)
        {
            if (comboProfile.SelectedIndex >= 0)
            {
                comboProfile.BorderBrush = getNormalBorder();
            }
        }

        private void pbPasswd_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(pbPasswd.Password))
            {
                pbPasswd.BorderBrush = getNormalBorder();
            }
        }

        private void tbHost_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(tbHost.Text) && Uri.TryCreate(tbHost.Text, UriKind.Absolute, out Uri _))
            {
                tbHost.BorderBrush = getNormalBorder();
            }
            else
            {
                tbHost.BorderBrush = getAlertBorder();
            }
        }

        /// <summary>
        /// Once Loaded has subscribed the toggle handler, a change of state made here also calls
        /// setRunStartup.
        /// </summary>
        public void updateUI(bool isChecked)
        {
            checkRunAtStartup.IsChecked = isChecked;
        }

        private void PageAccount_Loaded(object sender, RoutedEventArgs e)
        {
            bNeedReload = false;
            bNeedRelogin = false;
            setComboLanguage();
            setComboProfile();
            // Subscribed before the saved value is applied below, so setting IsChecked from
            // Settings.conf also goes through checkRunAtStartup_Toggled.
            this.checkRunAtStartup.Checked += checkRunAtStartup_Toggled;
            this.checkRunAtStartup.Unchecked += checkRunAtStartup_Toggled;

            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

            if (Settings.account != null)
            {
                tbHost.Text = Settings.account.sHost;
                // Shows the employee ID when one is stored, otherwise the e-mail address.
                tbAccount.Text = Settings.account.sEmployeeID != null ? Settings.account.sEmployeeID : Settings.account.sEmail;
                pbPasswd.Password = Settings.account.sPassword;
                checkRememberPass.IsChecked = Settings.account.bRememberPass;
                checkRunAtStartup.IsChecked = Settings.conf.bRunStartup;

                // The saved value is a language code, so it is turned into its display name before
                // searching the combo items.
                int LangIndex = comboLang.Items.IndexOf(langNameToShowName(Settings.account.sLanguage));

                if (LangIndex != -1)
                {
                    comboLang.SelectedIndex = LangIndex;
                }
                else
                {
                    // An unknown saved language falls back to the second entry of the list.
                    comboLang.SelectedIndex = 1;
                }
                // The same variable is reused for the profile index; an unknown profile leaves the
                // selection made by setComboProfile.
                LangIndex = comboProfile.Items.IndexOf(Settings.account.sProfile);
                if (LangIndex != -1)
                {
                    comboProfile.SelectedIndex = LangIndex;
                }
            }
        }

        private void tbAccount_LostFocus(object sender, RoutedEventArgs e)
        {
            try
            {
                // The MailAddress constructor throws on a malformed address, which sends control
                // to the catch and marks the field red.
                new MailAddress(tbAccount.Text).ToString();
                tbAccount.BorderBrush = getNormalBorder();

                if (string.IsNullOrWhiteSpace(tbHost.Text))
                {
                    string[] sBuf = tbAccount.Text.Split("@".ToCharArray());
                    tbHost.Text = "https://" + sBuf[1];
                }
            }
            catch
            {
                tbAccount.BorderBrush = getAlertBorder();
            }

        }

        /// <summary>
        /// Setting Text directly replaces any resource binding, so each label is read again after
        /// loadLanguage swaps the dictionaries.
        /// </summary>
        private void reloadLanguageResouce()
        {
            this.labelAccount.Text = this.TryFindResource("labelAccount") as string;
            this.labelM2KURL.Text = this.TryFindResource("labelURL") as string;
            this.labelPasswd.Text = this.TryFindResource("labelPasswd") as string;
            this.checkRememberPass.Content = this.TryFindResource("labelRememberPass") as string;
            this.labelLang.Text = this.TryFindResource("labelLanguage") as string;
            this.labelProfile.Text = this.TryFindResource("labelProfile") as string;
            this.txtTitle.Text = this.TryFindResource("Setting") as string;
            this.txtDetail.Content = this.TryFindResource("labelAccountDetail") as string;
            _stMain.btnNext.Content = this.TryFindResource("labelNext") as string;
        }

        void setComboLanguage()
        {
            int index = 0;
            // Item1 of each tuple is the display name shown in the combo; Item2 is the code passed
            // to loadLanguage.
            foreach (Tuple<string, string> lang in Constant.languages)
                comboLang.Items.Add(lang.Item1);

            try
            {
                // langNameToShowName returns null for an unknown code, IndexOf then gives -1 and
                // the combo is left with no selection.
                index = comboLang.Items.IndexOf(langNameToShowName(Constant.defaultLang));
            } 
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, "Wrong default language: {0}, Exception: {1}", Constant.defaultLang, ex.ToString());
            }

            comboLang.SelectedIndex = index;

            // Register event after initialize index, since it will load language at first
            comboLang.SelectionChanged += (s, o) =>
            {
                loadLanguage(Constant.languages.Find(x => x.Item1 == comboLang.SelectedItem.ToString()).Item2);
                reloadLanguageResouce();
            };
        }

        /// <summary>
        /// Tries the requested dictionary, then zh-TW, and leaves the current resources untouched
        /// when both fail to load.
        /// </summary>
        public void loadLanguage(string lang = "zh-TW")
        {
            ResourceDictionary res = null;
            try
            {
                res = Application.LoadComponent(new Uri("lang/" + lang + ".xaml", UriKind.Relative)) as ResourceDictionary;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Load {0} language resource failed, Exception: {1}", lang, e.ToString());
            }

            if (res == null)
            {
                try
                {
                    res = Application.LoadComponent(new Uri("lang/zh-TW.xaml", UriKind.Relative)) as ResourceDictionary;
                }
                catch (Exception e)
                {
                    Log.Write(LogLevel.Error, "Load default language resource failed, Exception: {0}", e.ToString());
                }
            }

            if (res == null)
                return;

            // Clearing also removes the layout styles, which is why LayoutStyle.xaml is loaded and
            // added again after the language dictionary.
            if (System.Windows.Application.Current.Resources.MergedDictionaries.Count > 0)
                System.Windows.Application.Current.Resources.MergedDictionaries.Clear();

            System.Windows.Application.Current.Resources.MergedDictionaries.Add(res);
            var style = Application.LoadComponent(new Uri("LayoutStyle.xaml", UriKind.Relative)) as ResourceDictionary;
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(style);
            // Lets the tray icon pick up the newly loaded strings.
            App.iconHandler.update();
        }

        void setComboProfile()
        {
            try {
                RDOSession session = (RDOSession)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("29AB7A12-B531-450E-8F7A-EA94C2F3C05F")));
                RDOProfiles profiles = session.Profiles;

                // Redemption profile collections are 1-based, so item i goes to combo index i - 1.
                for (int i = 1; i <= profiles.Count; i++)
                {
                    comboProfile.Items.Add(profiles[i]);

                    if (profiles[i] == profiles.DefaultProfileName)
                        comboProfile.SelectedIndex = i - 1;
                }

                // With no profile there is nothing to sync against, so the user is told and the
                // main window is closed.
                if (profiles.Count == 0)
                {
                    MessageBox.Show(this.TryFindResource("msgGetProfileFail") as string);
                    _stMain.RealClose();
                }
            } catch(Exception e)
            {
                // Any COM failure is only logged; the combo stays empty and checkParams will then
                // reject the page.
                Log.Write(LogLevel.Error, "Fail to get profiles, Exception: {0}", e.ToString());
            }
        }

        string langNameToShowName(string langName)
        {
            try {
                // Find returns null when no tuple matches, reading Item1 then throws, and the
                // catch turns that into null.
                return Constant.languages.Find(x => x.Item2 == langName).Item1;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Compares the page against the stored settings before saveSetting overwrites them, so it
        /// has to run first; the language is copied straight into the settings.
        /// </summary>
        void checkStatus()
        {
            if (Settings.account.sProfile != comboProfile.SelectedItem.ToString())
            {
                bNeedReload = true;
            }

            if (Settings.account.sLanguage != Constant.languages.Find(x => x.Item1 == comboLang.SelectedItem.ToString()).Item2)
            {
                Log.Write(LogLevel.DEBUG, "Change language from {0} to {1}", Settings.account.sLanguage, Constant.languages.Find(x => x.Item1 == comboLang.SelectedItem.ToString()).Item2);
                Settings.account.sLanguage = Constant.languages.Find(x => x.Item1 == comboLang.SelectedItem.ToString()).Item2;
            }

            // && binds tighter than ||, so this holds when the account text matches neither the
            // stored e-mail nor the employee ID, or when the host differs.
            if (Settings.account.sEmail != tbAccount.Text && Settings.account.sEmployeeID != tbAccount.Text || Settings.account.sHost != tbHost.Text)
            {
                bNeedReload = true;
                bNeedRelogin = true;
            }

            if (Settings.account.sPassword != pbPasswd.Password)
            {
                bNeedRelogin = true;
            }
        }

        /// <summary>
        /// 回傳是否驗證成功
        /// </summary>
        /// <returns></returns>
        public bool saveSetting()
        {
            // Invalid input saves nothing and leaves the red borders set by checkParams.
            if (!checkParams())
                return false;

            // checkStatus is skipped for an account that was never validated, leaving both flags
            // false.
            if (Settings.account.bValidate)
                checkStatus();
            
            Settings.account.sEmail = tbAccount.Text;
            Settings.account.sPassword = pbPasswd.Password;
            Settings.account.sHost = tbHost.Text;

            if (Settings.account.sProfile != comboProfile.SelectedItem.ToString())
            {
                string sOldProfile = Settings.account.sProfile;
                Settings.account.sProfile = comboProfile.SelectedItem.ToString();

                // Returns false with the old profile put back, so the next save tries the store
                // again; the remaining fields are not saved.
                if (!Settings.account.updateStore(Constant.appPath))
                {
                    Settings.account.sProfile = sOldProfile;
                    Log.Write(LogLevel.Error, "Failed to update store in save setting.");
                    MessageBox.Show(this.TryFindResource("msgStoreFail") as string);
                    return false;
                }
            }

            // Reached only when the profile is unchanged or the store update succeeded.
            Settings.account.bRememberPass = checkRememberPass.IsChecked == true;

            try
            {
                Settings.account.sLanguage = Constant.languages.Find(x => x.Item1 == comboLang.SelectedItem.ToString()).Item2;
            }
            catch (Exception e)
            {
                Log.Write(LogLevel.Error, "Error when get language setting, Exception: {0}", e.ToString());
            }

            return true;
        }

        /// <summary>
        /// Uses &amp;= and plain assignments instead of returning early, so every field is checked
        /// and every invalid one is marked at once.
        /// </summary>
        private bool checkParams()
        {
            bool bRet = true;
            bRet &= checkComboValid(comboLang);
            bRet &= checkComboValid(comboProfile);

            if (string.IsNullOrWhiteSpace(tbAccount.Text))
            {
                tbAccount.BorderBrush = getAlertBorder();
                bRet = false;
            }

            try
            {
                new MailAddress(tbAccount.Text).ToString();
                tbAccount.BorderBrush = getNormalBorder();
            }
            catch
            {
                tbAccount.BorderBrush = getAlertBorder();
                bRet = false;
            }

            if (String.IsNullOrWhiteSpace(tbHost.Text))
            {
                bRet = false;
                tbHost.BorderBrush = getAlertBorder();
            }
            else
            {
                if (!tbHost.Text.Contains("https://") && !tbHost.Text.Contains("http://"))
                {
                    tbHost.Text = "http://" + tbHost.Text;
                }
                tbHost.BorderBrush = getNormalBorder();
            }

            if (string.IsNullOrWhiteSpace(pbPasswd.Password))
            {
                bRet = false;
                pbPasswd.BorderBrush = getAlertBorder();
            }
            else
            {
                pbPasswd.BorderBrush = getNormalBorder();
            }

            return bRet;
        }

        bool checkComboValid(ComboBox comboBox)
        {
            if (comboBox.SelectedIndex == -1)
            {
                comboBox.BorderBrush = getAlertBorder();
                return false;
            }
            else
            {
                comboBox.BorderBrush = getNormalBorder();
                return true;
            }
        }

        System.Windows.Media.SolidColorBrush getAlertBorder()
        {
            return getBorder(System.Windows.Media.Colors.Red);
        }

        System.Windows.Media.SolidColorBrush getNormalBorder()
        {
            return getBorder(System.Windows.Media.Colors.Black);
        }

        System.Windows.Media.SolidColorBrush getBorder(System.Windows.Media.Color color)
        {
            // A new brush is created on each call.
            return new System.Windows.Media.SolidColorBrush(color);
        }


        public void checkRunAtStartup_Toggled(object sender, RoutedEventArgs e)
        {
            // A null sender or a null IsChecked leaves the startup setting as off or unchanged:
            // null sender does nothing, null IsChecked counts as false.
            CheckBox toggle = sender as CheckBox;
            
            if (toggle != null)
            {
                bool status = toggle.IsChecked == true;
                App.iconHandler.setRunStartup(status);
            }
        }
    }
}
