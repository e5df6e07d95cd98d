/*
 * Prepares the application before any window exists. It sets up logging, makes sure the per-user
 * data folder exists, points settings at that folder, and loads the chosen language file and the
 * shared styles. It also stops if another instance is running or Office is not usable. App_Startup
 * then builds the MainWindow, kept in a static field, and shows it unless the first argument is
 * "startup". Failures in either method are logged and not rethrown.
 */
using System;
using System.IO;
using System.Windows;
using Utility;

namespace OutlookSync
{
    public partial class App : Application
    {
        public static NotifyIconHandler iconHandler;
        public static MainWindow window;

        /// <summary>
        /// The log file is set before the try block so that any failure caught by the outer handler
        /// below can be written.
        /// </summary>
        public App()
        {
            //register log api
            Log.setLogFile(Constant.logFile);

            try
            {
                //Create Directionary in %AppData%\OutlookSync if it not exist
                if (!Directory.Exists(Constant.appPath))
                {
                    Directory.CreateDirectory(Constant.appPath);
                }

                //register setting path
                Settings.setStorePath(Constant.appPath);
                Log.Write(LogLevel.Warn, "OutlookSync Start, Version: {0}", Constant.version);

                // Any merged dictionaries are cleared first, so only the language file and
                // LayoutStyle loaded next are merged.
                if (Resources.MergedDictionaries.Count > 0)
                {
                    Resources.MergedDictionaries.Clear();
                }

                try
                {
                    // Settings.lang picks the file: for example zh-TW loads lang/zh-TW.xaml. If it
                    // fails to load, the catch below shows a fixed English message and shuts down.
                    Resources.MergedDictionaries.Add(Application.LoadComponent(new Uri("lang/" + Settings.lang + ".xaml", UriKind.Relative)) as ResourceDictionary);
                    Resources.MergedDictionaries.Add(Application.LoadComponent(new Uri("LayoutStyle.xaml", UriKind.Relative)) as ResourceDictionary);
                }
                catch (Exception E)
                {
                    Log.Write(LogLevel.Fatal, "Load resource failed, error message: {0}", E.ToString());
                    MessageBox.Show("Langurage resource is missing. Please repair it or reinstall this program.");
                    Application.Current.Shutdown();
                }

                bool bDup = true;
                // The duplicate check is tried up to 10 times, one second apart, so it has about
                // ten seconds to pass before this launch counts as a duplicate.
                for (int i = 0; i < 10; i++)
                {
                    if (!SystemUtil.checkDup())
                    {
                        bDup = false;
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);    //wait 1sec
                }

                //check dup instance
                if (bDup)
                {
                    MessageBox.Show(this.TryFindResource("msgDup") as string);
                    this.Shutdown();
                    // Shutdown only takes effect after startup has run, so the duplicate ends here.
                    Environment.Exit(0);
                }

                //check ms office
                var errKey = SystemUtil.checkOffice();
                // A non-null result is the resource key of the message to show, and the app then
                // shuts down.
                if (errKey != null)
                {
                    MessageBox.Show(this.TryFindResource(errKey) as string);
                    this.Shutdown();
                }

                Util.userAgent = Constant.ProductName + "/" + Constant.version;
            }
            catch (Exception E)
            {
                Log.Write(LogLevel.Fatal, "init app failed, exception: {0}", E.ToString());
            }
        }

        

        private void App_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                window = new MainWindow();
                
                if ((e.Args.Length < 1) || (e.Args[0] != "startup"))
                {
		            window.Show();
                }
            }
            catch (Exception E)
            {
                Log.Write(LogLevel.Fatal, "init main window failed, exception: {0}", E.ToString());
            }
        }
    }
}
