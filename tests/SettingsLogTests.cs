/*
 * Tests Settings persistence and Log file handling inside a temp folder made for each test. The
 * Settings tests point the store path at the folder, change values as the UI would, save them, and
 * load them back. The Log tests direct the static log to a base path inside the same folder.
 * Dispose resets the log target and deletes the folder.
 */
using System;
using System.IO;
using Utility;
using Xunit;

namespace OutlookSync.Tests
{
    [Collection("Static")]
    public class SettingsLogTests : IDisposable
    {
        private readonly string _sDir = Directory.CreateTempSubdirectory("settings").FullName;

        public void Dispose()
        {
            // Resets the static log target so it no longer points into the folder that is deleted
            // next.
            Log.setLogFile(null);
            Directory.Delete(_sDir, true);
        }

        [Fact]
        public void missingFilesGiveDefaultsAndNoSetup()
        {
            Settings.setStorePath(_sDir);
            // Loading from an empty folder gives defaults: language zh-TW, log level Info, and an
            // account that does not validate.
            Settings.load();

            Assert.False(Settings.AccountFileExist());
            Assert.False(Settings.syncData.Validate());
            Assert.Equal("zh-TW", Settings.lang);
            Assert.False(Settings.account.bValidate);
            Assert.Equal(LogLevel.Info, Settings.conf.nLogLevel);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void accountSavedAndLoadedBackKeepsPasswordOnlyWhenRemembered(bool bRememberPass)
        {
            Settings.setStorePath(_sDir);
            Settings.load();
            // PageAccount.saveSetting, then the login's save of the account.
            Settings.account.sEmail = "alice@example.com";
            Settings.account.sPassword = "secret";
            Settings.account.sHost = "http://mail.example.com";
            Settings.account.bRememberPass = bRememberPass;
            Settings.account.sLanguage = "en-US";
            // Only the ACCOUNT section is written here, which is enough for AccountFileExist after
            // the reload.
            Settings.save(Settings.type.ACCOUNT);

            Settings.load();

            Assert.True(Settings.AccountFileExist());
            Assert.True(Settings.account.bValidate);
            Assert.Equal("http://mail.example.com", Settings.account.sHost);
            // The password survives the save only when bRememberPass is set; otherwise it loads
            // back as null.
            Assert.Equal(bRememberPass ? "secret" : null, Settings.account.sPassword);
            // After loading, Settings.lang follows the saved account's sLanguage.
            Assert.Equal("en-US", Settings.lang);
        }

        [Fact]
        public void syncSetupCountsOnlyOnceSaved()
        {
            Settings.setStorePath(_sDir);
            Settings.load();
            // A tray item saves the configuration during account setup.
            Settings.conf.nCalendarSyncIntervalIndex = 5;
            Settings.save(Settings.type.Configuration);
            Settings.load();
            Assert.Equal(5, Settings.conf.nCalendarSyncIntervalIndex);
            // Saving only the Configuration section leaves syncData invalid.
            Assert.False(Settings.syncData.Validate());

            // PageSyncTab.saveSetting.
            Settings.syncData.SyncCalendars.Add(Tuple.Create("7", M2KCalendarType.Shared));
            Settings.syncData.adbList.Add("");
            // save with no type writes syncData too, as the reload shows.
            Settings.save();
            Settings.load();

            // Validate passes once one calendar and one address book are saved; "" is the personal
            // book's ID.
            Assert.True(Settings.syncData.Validate());
            Assert.Equal(Tuple.Create("7", M2KCalendarType.Shared), Assert.Single(Settings.syncData.SyncCalendars));
            Assert.Equal("", Assert.Single(Settings.syncData.adbList));
        }

        [Fact]
        public void logDropsLinesAboveLevelAndWritesTheDayFile()
        {
            Log.setLogFile(Path.Combine(_sDir, "log"));
            // At level Info a DEBUG line is dropped and an Error line is kept.
            Log.Level = LogLevel.Info;

            Log.Write(LogLevel.DEBUG, "hidden {0}", 1);
            Log.Write(LogLevel.Error, "shown {0}", 2);
            // With no format arguments, the braces are written literally instead of being treated
            // as placeholders.
            Log.Write(LogLevel.Info, "plain {braces}");

            // The day's file is the base path plus ".yyyyMMdd" of the current date.
            string sText = File.ReadAllText(Log.getLogFilePath() + DateTime.Now.ToString(".yyyyMMdd"));
            Assert.DoesNotContain("hidden", sText);
            Assert.Contains("shown 2", sText);
            Assert.Contains("plain {braces}", sText);
        }

        [Fact]
        public void expiredLogFilesGoAndTodaysStays()
        {
            Log.setLogFile(Path.Combine(_sDir, "log"));
            // A file dated 30 days back counts as expired, while today's file must stay.
            string sOld = Log.getLogFilePath() + DateTime.Today.AddDays(-30).ToString(".yyyyMMdd");
            string sToday = Log.getLogFilePath() + DateTime.Today.ToString(".yyyyMMdd");
            File.WriteAllText(sOld, "old");
            File.WriteAllText(sToday, "today");

            Log.deleteExpiredLog();

            Assert.False(File.Exists(sOld));
            Assert.True(File.Exists(sToday));
        }
    }
}
