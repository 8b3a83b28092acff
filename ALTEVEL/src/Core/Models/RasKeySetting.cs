using System.Collections.ObjectModel;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Win.Updater;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The installed keys (one folder per key under IDataPath.KeyDir) and the selected key.
    /// SelectedRasKey and SelectedRasSeq follow each other.
    /// </summary>
    public class RasKeySetting
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public ObservableCollection<IRasKey> RasKeys { get; }
        public ReactivePropertySlim<IRasKey?> SelectedRasKey { get; } = new();
        public ReactivePropertySlim<RasSequence> SelectedRasSeq { get; } = new();

        public RasKeySetting(IDataPath dataPath)
        {
            RasKeys = new ObservableCollection<IRasKey>(RasKey.LoadKeys(dataPath.KeyDir));
            SelectedRasSeq.Subscribe(seq => SelectedRasKey.Value = RasKeys.FirstOrDefault(k => k.RasSeq == seq));
            SelectedRasKey.Subscribe(key => SelectedRasSeq.Value = key?.RasSeq ?? default);
            SelectedRasKey.Value = RasKeys.FirstOrDefault();
        }

        /// <summary>
        /// Installs a key: its key zip is copied into the key's folder as "&lt;seq&gt;.key", its
        /// files are written, and it takes the place of an installed key with the same sequence. The
        /// first key becomes the selected one.
        /// </summary>
        public void Add(IRasKey key, FileInfo keyFile)
        {
            key.Directory.Create();
            keyFile.CopyTo(Path.Combine(key.Directory.FullName, key.RasSeq + ".key"), true);
            key.RegisterFiles();

            var old = RasKeys.FirstOrDefault(k => k.RasSeq == key.RasSeq);
            if (old is null)
            {
                RasKeys.Add(key);
            }
            else
            {
                RasKeys[RasKeys.IndexOf(old)] = key;
            }
            if (SelectedRasKey.Value is null || SelectedRasKey.Value == old)
            {
                SelectedRasKey.Value = key;
            }
            logger.Info("RasKey added. seq:" + key.RasSeq);
        }

        /// <summary>
        /// Deletes the key's folder and drops it from the list; false when no such key is installed.
        /// </summary>
        public bool Remove(RasSequence seq)
        {
            var key = RasKeys.FirstOrDefault(k => k.RasSeq == seq);
            if (key is null)
            {
                return false;
            }
            key.Remove();
            RasKeys.Remove(key);
            if (SelectedRasKey.Value == key)
            {
                SelectedRasKey.Value = RasKeys.FirstOrDefault();
            }
            logger.Info("RasKey removed. seq:" + seq);
            return true;
        }
    }
}
