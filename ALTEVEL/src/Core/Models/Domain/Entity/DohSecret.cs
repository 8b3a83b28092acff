namespace ALTEVEL.Core.Models.Domain.Entity
{
    /// <summary>
    /// The secret of the installed DoH key, kept encrypted with the key's UUID.
    /// </summary>
    public class DohSecret
    {
        public string Secret { get; }

        public DohSecret(string secret)
        {
            Secret = secret;
        }

        public static DohSecret DecryptReadFile(string path, Guid uuid)
        {
            return new DohSecret(RasEnc.DecryptDecode(GetKey(uuid), File.ReadAllText(path)));
        }

        public void EncryptWriteFile(string path, Guid uuid)
        {
            File.WriteAllText(path, RasEnc.EncryptEncode(GetKey(uuid), Secret));
        }

        private static byte[] GetKey(Guid uuid) => RasEnc.GetRegistryEncodeKey(string.Empty, uuid.ToString("D"));
    }
}
