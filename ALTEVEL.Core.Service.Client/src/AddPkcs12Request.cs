/*
 * Service action that saves the given PKCS#12 bytes to a file, creating the file's folder first.
 * It reports success or failure as an ActionResult rather than throwing.
 */
namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// Writes the key's PKCS#12 where the OpenVPN started by the service reads it
/// (OvpnRequest.Pkcs12Path). RemovePkcs12Request removes it.
/// </summary>
public class AddPkcs12Request : ActionRequest
{
    public override ActionType Action => ActionType.AddPkcs12;

    public string Path { get; }

    public byte[] Pkcs12 { get; }

    public AddPkcs12Request(string path, byte[] pkcs12)
    {
        Path = path;
        Pkcs12 = pkcs12;
    }

    public override ValueTask<ActionResult> Exec()
    {
        try
        {
            var dir = System.IO.Path.GetDirectoryName(Path);
            // A bare file name or a root path has no folder part, so nothing is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path, Pkcs12);
            return new ValueTask<ActionResult>(new ActionResult { ResultCode = 0 });
        }
        catch (Exception ex)
        {
            // Any failure, such as a denied path, comes back as ResultCode 1 with the message and
            // the full exception text.
            return new ValueTask<ActionResult>(new ActionResult
            {
                ResultCode = 1, Message = ex.Message, Exception = ex.ToString()
            });
        }
    }
}
