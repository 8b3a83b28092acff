using System.Security.Cryptography.X509Certificates;

namespace ALTEVEL.Core.Service.Client
{
    public static class KeyStore
    {
        public static void RemovePkcs12(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// コンピューターの個人ストアから、名前 (CN) が rasSeq の秘密鍵付き証明書を削除する。
        /// </summary>
        public static void RemovePrivateCerts(string rasSeq)
        {
            using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (var cert in store.Certificates)
            {
                if (cert.HasPrivateKey && cert.GetNameInfo(X509NameType.SimpleName, false) == rasSeq)
                {
                    store.Remove(cert);
                }
                cert.Dispose();
            }
        }

        /// <summary>
        /// PKCS#12 (パスワードなし) の中の CA 証明書の拇印。CA 証明書がなければ null。
        /// 読めないデータは CryptographicException。
        /// </summary>
        public static string? GetCAThumbprint(byte[] pkcs12)
        {
            var certs = X509CertificateLoader.LoadPkcs12Collection(pkcs12, null);
            try
            {
                return certs.FirstOrDefault(c =>
                    c.Extensions.OfType<X509BasicConstraintsExtension>().Any(e => e.CertificateAuthority))?.Thumbprint;
            }
            finally
            {
                foreach (var cert in certs) cert.Dispose();
            }
        }
    }
}
