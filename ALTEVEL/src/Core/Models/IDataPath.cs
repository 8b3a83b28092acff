namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The folders and files of the client.
    /// </summary>
    public interface IDataPath
    {
        string LogDirPath { get; }
        DirectoryInfo UserDataDir { get; }
        DirectoryInfo AppDataDir { get; }
        string TempPath { get; }
        string DbPath { get; }

        /// <summary>
        /// The installed keys: one folder per ras_seq.
        /// </summary>
        DirectoryInfo KeyDir { get; }
    }
}
