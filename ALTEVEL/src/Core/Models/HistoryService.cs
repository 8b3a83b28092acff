/*
 * Keeps connection history in a LiteDB file and mirrors it in an observable collection. The
 * constructor creates the database's folder and loads every stored row; each Write inserts one row
 * and then appends it to the collection. The database is opened and closed for every call. One
 * lock covers opening, inserting and adding, so writes from several threads, such as the VPN
 * monitor's background loop, run one at a time and keep the collection in insert order.
 */
using System.Collections.ObjectModel;
using LiteDB;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The connection histories, kept in LiteDB at IDataPath.DbPath. Histories holds every stored
    /// one and grows as new ones are written.
    /// </summary>
    public class HistoryService
    {
        private const string CollectionName = "histories";
        private readonly string dbPath;
        private readonly object dbLock = new();

        public ObservableCollection<History> Histories { get; }

        public HistoryService(IDataPath dataPath)
        {
            dbPath = dataPath.DbPath;
            // A relative DbPath is resolved first, so its folder can be found and created before
            // the database is opened.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dbPath))!);
            lock (dbLock)
            {
                using var db = new LiteDatabase(dbPath);
                Histories = new ObservableCollection<History>(db.GetCollection<History>(CollectionName).FindAll());
            }
        }

        public void Write(string rasSeq, string rasDesc, string eventName, string message)
        {
            var history = new History
            {
                CreatedDate = DateTime.Now,
                RasSeq = rasSeq,
                RasDesc = rasDesc,
                Event = eventName,
                Message = message,
            };
            lock (dbLock)
            {
                using var db = new LiteDatabase(dbPath);
                db.GetCollection<History>(CollectionName).Insert(history);
                // Added only after the insert succeeds, so the collection never shows a row the
                // database lacks.
                Histories.Add(history);
            }
        }
    }
}
