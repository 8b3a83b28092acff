namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The user's folders: data and logs under the local application data, settings that roam under
    /// the application data, each in a "V-Client" folder.
    /// </summary>
    public class DataPath : IDataPath
    {
        private const string AppName = "V-Client";

        public DataPath()
        {
            UserDataDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName));
            AppDataDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName));
        }

        public DirectoryInfo UserDataDir { get; }
        public DirectoryInfo AppDataDir { get; }
        public string LogDirPath => Path.Combine(UserDataDir.FullName, "logs");
        public string TempPath => Path.Combine(Path.GetTempPath(), AppName);
        public string DbPath => Path.Combine(UserDataDir.FullName, "history.db");
        public DirectoryInfo KeyDir => new(Path.Combine(UserDataDir.FullName, "keys"));
    }
}
