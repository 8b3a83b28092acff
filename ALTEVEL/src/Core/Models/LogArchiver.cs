namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// Log collection. The zip is named by date in the chosen folder; how it is filled is the
    /// platform's part (LogToZip).
    /// </summary>
    public abstract class LogArchiver
    {
        protected readonly IDataPath _data_path;
        protected readonly IOptionSetting _option;

        protected LogArchiver(IDataPath dataPath, IOptionSetting option)
        {
            _data_path = dataPath;
            _option = option;
        }

        /// <summary>
        /// Writes the logs to "logs&lt;yyyyMMdd&gt;.zip" in the folder and returns its path.
        /// </summary>
        public async Task<string> SaveAsync(string folder)
        {
            var zipName = Path.Combine(folder, $"logs{DateTime.Today:yyyyMMdd}.zip");
            await LogToZip(zipName);
            return zipName;
        }

        protected abstract Task LogToZip(string zipName);

        /// <summary>
        /// The log files (*.log) directly in each folder; a folder that does not exist adds none.
        /// </summary>
        protected static IEnumerable<FileInfo> EnumerateLogfiles(IEnumerable<string> folders)
        {
            return folders
                .Select(x => new DirectoryInfo(x))
                .Where(x => x.Exists)
                .SelectMany(x => x.EnumerateFiles("*.log"))
                .ToList();
        }
    }
}
