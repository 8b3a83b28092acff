/*
 * Collects the app's log files, a copy of its database and, depending on the options, Windows
 * diagnostics into a dated temporary staging folder, then compresses that folder into the zip at
 * the given path. LogToZip copies the files first, then starts the external-tool helpers together
 * and waits for all of them before zipping. The staging folder is deleted whether or not this
 * succeeds, and failures are logged and rethrown.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using ALTEVEL.Core;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Entity;

namespace ALTEVEL.Win.Client.Models
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class WinLogArchiver : LogArchiver
    {
        public WinLogArchiver(IDataPath dataPath, IOptionSetting option) : base(dataPath, option)
        {
        }

        protected override async Task LogToZip(string zipName)
        {
            // The staging folder is named "logs" plus today's date in yyyyMMdd form, inside the
            // temp path.
            var archiveName = $"logs{DateTime.Today:yyyyMMdd}";
            var userLogPath = _data_path.LogDirPath;
            var userDataPath = _data_path.UserDataDir.FullName;
            var appDataPath = _data_path.AppDataDir.FullName;
            var tempPath = _data_path.TempPath;
            var oldLogPath = Path.Combine(userDataPath, "log");
            var appLogPath = Path.Combine(appDataPath, "logs");
            var oldAppLogPath = Path.Combine(appDataPath, "log");

            var zipPath = Path.Combine(tempPath, archiveName);
            try
            {
                Directory.CreateDirectory(zipPath);

                // Files from all three folders land in the same staging folder, and CopyTo
                // overwrites, so a later file with the same name replaces an earlier one.
                var logFiles = EnumerateLogfiles([appLogPath, userLogPath, appDataPath]);
                // Older-layout logs are added only when both old folders exist, into their own
                // "log_oldver" folder, so they do not overwrite current logs of the same name.
                if (Directory.Exists(oldLogPath) && Directory.Exists(oldAppLogPath))
                {
                    var logOldVerPath = Path.Combine(zipPath, "log_oldver");
                    Directory.CreateDirectory(logOldVerPath);
                    var oldLogFiles = EnumerateLogfiles([oldLogPath, oldAppLogPath]);
                    foreach (var oldLogFile in oldLogFiles)
                    {
                        oldLogFile.CopyTo(Path.Combine(logOldVerPath, oldLogFile.Name), true);
                    }
                }

                foreach (var logFile in logFiles)
                {
                    logFile.CopyTo(Path.Combine(zipPath, logFile.Name), true);
                }

                // The database is stored under the fixed name database.db, whatever its source
                // file is called.
                var copyDatabasePath = Path.Combine(zipPath, @"database.db");
                File.Copy(_data_path.DbPath, copyDatabasePath, true);

                // Each helper starts its work when called, so the queued tasks run at the same
                // time and are only awaited together below.
                var tasks = new Queue<Task>();
                if (_option.ContainsSystemInfo)
                {
                    tasks.Enqueue(SaveMsInfo(zipPath));
                    tasks.Enqueue(SaveSystemInfo(zipPath));
                }

                if (_option.ContainsSystemLogs)
                {
                    EventLog.GetEventLogs();
                    tasks.Enqueue(SaveEventLogs("Application", zipPath));
                    tasks.Enqueue(SaveEventLogs("System", zipPath));
                }

                await Task.WhenAll(tasks);

                // Any existing archive is removed first because ZipFile.CreateFromDirectory throws
                // if the destination file already exists.
                File.Delete(zipName);
                ZipFile.CreateFromDirectory(zipPath, zipName);
                ALTEVEL.Core.Log.Info(
                    $"logToZip successful. from:{userLogPath},{appLogPath} to {zipName}",
                    "LogToZip");
            }
            catch (Exception e)
            {
                ALTEVEL.Core.Log.Warn($"compressLog failed. {e} from:{userLogPath}, {appLogPath} to {zipName}",
                    "LogToZip");
                // The exception is rethrown unchanged, so the caller still sees the failure after
                // it has been logged.
                throw;
            }
            finally
            {
                // The staging folder and all its contents are removed on success and on failure.
                Directory.Delete(zipPath, true);
            }
        }

        static Task SaveEventLogs(string eventtype, string zipPath)
        {
            var eventFileName = eventtype + ".evtx";
            var saveLogPath = Path.Combine(zipPath, eventFileName);
            var timeFormat = @"yyyy-MM-ddTHH:mm:ss";
            var today = DateTime.Today;
            // The filter starts at local midnight on the first day of the previous month.
            // AddMonths(-1) turns January into December of the prior year, and the result is
            // converted to UTC because the event SystemTime is in UTC.
            var thisMonthfirststart = new DateTime(today.Year, today.Month, 1);
            var lastMonthFirst = TimeZoneInfo.ConvertTimeToUtc(thisMonthfirststart.AddMonths(-1));
            var day = lastMonthFirst.ToString(timeFormat);
            var query = @"*[System[TimeCreated[@SystemTime>='" + day + @"']]]";
            // wevtutil epl exports the named log to an .evtx file, keeping only the events that
            // match the /q XPath query.
            return Utils.ProcessStart("wevtutil", ["epl", eventtype, saveLogPath, "/q:" + query]);
        }

        static Task SaveMsInfo(string zippath)
        {
            var saveLogPath = Path.Combine(zippath, "msinfo32.txt");
            // With /report, msinfo32 writes its text report straight to the given path.
            return Utils.ProcessStart("msinfo32", ["/report", saveLogPath]);
        }

        async static Task SaveSystemInfo(string zippath)
        {
            var saveLogPath = Path.Combine(zippath, "systeminfo.txt");
            // systeminfo prints to standard output, so its captured text is written to the file
            // here.
            string str_info = await Utils.ProcessStart("systeminfo");
            await using var sw = File.CreateText(saveLogPath);
            await sw.WriteAsync(str_info);
        }
    }
}
