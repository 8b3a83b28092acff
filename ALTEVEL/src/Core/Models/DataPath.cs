namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The client's folders: the user's data and logs under the local application data, and the
    /// program's folder that the service shares (its logs, the DNS-filter files) under the common
    /// application data, each in a "V-Client" folder.
    /// </summary>
    public class DataPath : IDataPath
    {
        private const string AppName = "V-Client";

        public DataPath()
        {
            UserDataDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName));
            AppDataDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppName));
        }

        public DirectoryInfo UserDataDir { get; }
        public DirectoryInfo AppDataDir { get; }
        public string LogDirPath => Path.Combine(UserDataDir.FullName, "logs");
        public string TempPath => Path.Combine(Path.GetTempPath(), AppName);
        public string DbPath => Path.Combine(UserDataDir.FullName, "history.db");
        public DirectoryInfo KeyDir => new(Path.Combine(UserDataDir.FullName, "keys"));
    }
}
