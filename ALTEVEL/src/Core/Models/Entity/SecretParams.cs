/*
 * Stores two secret strings as indented JSON, encrypted with a key derived from the RAS sequence
 * and UUID. Load and Save must be given the same pair for the file to round-trip. Load reads and
 * decrypts the file, and on any exception it logs a warning and returns an empty instance instead
 * of throwing.
 */
using NLog;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using ALTEVEL.Core.Extensions;

namespace ALTEVEL.Core.Models.Entity;

public class SecretParams
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private static readonly JsonSerializerOptions jsonOpt = new JsonSerializerOptions { WriteIndented = true };
    public static SecretParams Load(string path, string rasSeq, string rasUuid)
    {
        try
        {
#pragma warning disable CS8603
            // A JSON literal null would make this return null even though the return type is not
            // nullable, which is why the warning is suppressed.
            var ret = JsonSerializer.Deserialize<SecretParams>(RasEnc.DecryptDecode(RasEnc.GetRegistryEncodeKey(rasSeq, rasUuid), File.ReadAllText(path)));
#pragma warning restore CS8603
            return ret;


        }
        catch (Exception ex)
        {
            logger.Warn(ex, "BaseSetting.Load error. file:{0}", path);
            return new SecretParams();
        }
    }

    /// <summary>
    /// _pk, _reply の取得用
    /// </summary>
    [JsonPropertyName("ras_secret")]
    public string RasSecret { get; set; } = string.Empty;

    /// <summary>
    /// Noc で認証時に利用する渡されたパスワードを一時保存しておく
    /// </summary>
    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;

    public void Save(FileInfo file, string rasSeq, string rasUuid)
    {
        // The old file is removed before the freshly encrypted text is written in its place.
        file.DeleteForce();
        
        // The key is derived on each call from the same sequence and UUID inputs that Load uses.
        var key = RasEnc.GetRegistryEncodeKey(rasSeq, rasUuid);
        var str = System.Text.Json.JsonSerializer.Serialize(this, jsonOpt);
        var encry = RasEnc.EncryptEncode(key, str);
        System.IO.File.WriteAllText(file.FullName, encry);
    }

    public void Save(string path, string rasSeq, string rasUuid)
    {
        Save(new FileInfo(path), rasSeq, rasUuid);
    }
}
