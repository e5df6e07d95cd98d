/*
 * Moves the old file-based sync status into a freshly created status database, reporting
 * whole-number percentages as it goes. Run discards any existing database, opens a new connection,
 * and loads the old calendar and contact status files into memory. It then inserts each calendar
 * with its events, followed by each contact id. After that it moves the old files into a backup
 * folder and resets the static calendar status. Any exception, or any failed step, makes it return
 * false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utility;
using M2KContactLibrary;

namespace OutlookSync
{
    public static class MigrationManager
    {
        // 資料庫遷移程式，成功回傳true，失敗回傳false

        /// <summary>
        /// 執行資料遷移流程
        /// </summary>
        /// <param name="progress">進度表</param>
        /// <returns>執行結果</returns>
        /// <remarks>
        /// 執行流程為：
        /// 1. 刪除舊資料庫，創建新資料庫
        /// 2. 讀取舊的JSON檔案資料
        /// 3. 開始搬移資料
        /// 4. 將mapID及contact_sync_status移到back up status資料夾
        /// 所搬移的資料目錄為 %AppData%\OutlookSync
        /// </remarks>
        public static bool Run(IProgress<int> progress = null)
        {
            try
            {
                Log.Write(LogLevel.Info, "Migration start");

                // The connection is closed before deleting so the file is not in use; an earlier
                // database is never reused, only rebuilt.
                if (File.Exists(Constant.dbFile) == true)
                {
                    StatusDatabase.closeDbConnection();
                    File.Delete(Constant.dbFile);
                }

                if (StatusDatabase.CreateDatabase(Constant.dbFile) == false)
                {
                    Log.Write(LogLevel.Fatal, "Create Database failed");
                    return false;
                }

                // The connection opened here is the one the insert calls below write through.
                StatusDatabase.initDbConnection(Constant.dbFile);

                CalendarSyncStatus.setFilepath(Constant.mapIDFile);
                ContactSyncStatus contactSyncStatus = new ContactSyncStatus(Constant.contactSyncStatusFile);

                CalendarSyncStatus.load(null);
                contactSyncStatus.load();

                // The total counts every event of every calendar plus every contact id; for
                // example, calendars with 3 and 5 events and 2 contacts give 10.
                int totalItems = CalendarSyncStatus.getCalendarStatusList()
                .Sum(c => c.stEventStatusList.Count)
                + contactSyncStatus.getIdList().Count;

                int processed = 0;

                // Counts calendars in insertion order starting at 1, and that number is written on
                // each event as its calendar's database id; the second calendar's events get 2.
                int nMailboxID = 0;

                // Mailbox migration code
                foreach (CalendarStatus calendarStatus in CalendarSyncStatus.getCalendarStatusList())
                {
                    CalendarSyncStatus.InsertCalendarToDb(calendarStatus);
                    nMailboxID++;

                    foreach (EventStatus stEventStatus in calendarStatus.stEventStatusList)
                    {
                        stEventStatus.nCalendarStatusDbID = nMailboxID; // mailbox id
                        CalendarSyncStatus.insertEventStatusToDb(stEventStatus);
                        processed++;
                        ReportProgress(progress, processed, totalItems);
                    }
                }

                foreach (string contactId in contactSyncStatus.getIdList())
                {
                    contactSyncStatus.saveContactStatusToDb(contactId);
                    processed++;
                    ReportProgress(progress, processed, totalItems);
                }

                // The database is already filled at this point, so a failed move returns false
                // with the new data kept.
                if (BackupJsonAndClean(Constant.appPath) == false)
                {
                    return false;
                }

                // The static calendar status is reset after the move so it no longer refers to the
                // moved mapID file or its loaded entries.
                CalendarSyncStatus.filepath = null;
                CalendarSyncStatus.setIsValid(false);
                CalendarSyncStatus.setCalendarStatusList(new List<CalendarStatus>());

                Log.Write(LogLevel.Info, "Migration success");
                return true;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Fatal, "Migration failed: {0}", ex);
                return false;
            }
        }

        /// <summary>
        /// 將mapID及contact_sync_status移到back up status資料夾
        /// </summary>
        /// <param name="path">檔案路徑</param>
        /// <returns>true/false</returns>
        private static bool BackupJsonAndClean(string path)
        {
            // A blank or missing folder fails before anything is created or moved.
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                return false;
            }

            var backupFolder = Path.Combine(path, "back up status");
            if (!Directory.Exists(backupFolder))
            {
                Directory.CreateDirectory(backupFolder);
            }

            // Matching is by substring, so any file whose name contains mapID or
            // contact_sync_status, such as mapID.bak, is moved too.
            foreach (string filePath in Directory.GetFiles(path))
            {
                string fileName = Path.GetFileName(filePath);
                if (fileName.Contains("mapID") || fileName.Contains("contact_sync_status"))
                {
                    string backupPath = Path.Combine(backupFolder, fileName);
                    try
                    {
                        // 若目標已存在 → 先刪除
                        if (File.Exists(backupPath))
                        {
                            File.Delete(backupPath);
                        }

                        // 無覆蓋參數的版本做 replace
                        File.Move(filePath, backupPath);

                        Log.Write(LogLevel.Info, "Move {0} to back up folder success", fileName);
                    }
                    catch (Exception ioe)
                    {
                        // Stops at the first failed move; files moved before it stay in the backup
                        // folder.
                        Log.Write(LogLevel.Fatal, "Move {0} to back up folder failed, exception: {1}", fileName, ioe.ToString());
                        return false;
                    }
                }
            }

            return true;
        }

        private static void ReportProgress(IProgress<int> progress, int processed, int totalItems)
        {
            // Integer percent: 3 of 10 gives 30. With no items neither loop runs, so this is not
            // reached with a zero total.
            progress?.Report(processed * 100 / totalItems);
        }
    }
}
