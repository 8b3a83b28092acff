using System.Security.Cryptography.X509Certificates;

namespace ALTEVEL.Core.Service.Client;

public static class KeyStore
{
    public static void RemovePkcs12(string path)
    {
        File.Delete(path);
    }

    /// <summary>
    /// Removes the certificates with a private key whose name (CN) is rasSeq from the computer's
    /// personal store.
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
    /// Thumbprint of the CA certificate in the PKCS#12 (no password); null if it has no CA
    /// certificate. Unreadable data throws CryptographicException.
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
