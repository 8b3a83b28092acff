/*
 * Holds a WireGuard key pair as Base64 strings. Generate makes a fresh X25519 pair using
 * BouncyCastle's random source.
 */
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Tunnel;

/// <summary>
/// WireGuard X25519 key pair (each key is 32 bytes in Base64).
/// </summary>
public class Keypair
{
    public string Public { get; }
    public string Private { get; }

    /// <summary>
    /// The constructor's parameter names match the property names, so System.Text.Json can fill
    /// these get-only properties.
    /// </summary>
    [JsonConstructor]
    public Keypair(string @public, string @private)
    {
        Public = @public;
        Private = @private;
    }

    public static Keypair Generate()
    {
        var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
        var publicKey = privateKey.GeneratePublicKey();
        // Each raw 32-byte key encodes to 44 Base64 characters.
        return new Keypair(Convert.ToBase64String(publicKey.GetEncoded()), Convert.ToBase64String(privateKey.GetEncoded()));
    }
}
