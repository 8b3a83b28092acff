/*
 * Copies a file into an existing directory under its own name; without overwrite, an existing
 * target is returned as it is and nothing is copied.
 */
namespace ALTEVEL.Core.Service.Client.Extensions;

public static class FileInfoExtensions
{
    public static FileInfo CopyToDirectory(this FileInfo file, string destDirPath, bool overwrite = false)
    {
        if (Directory.Exists(destDirPath) == false)
        {
            throw new DirectoryNotFoundException(destDirPath);
        }
        var destFilePath = Path.Combine(
           destDirPath,
           file.Name);
        var destFileInfo = new FileInfo(destFilePath);
        // Returning early avoids the IOException that CopyTo raises for an existing file when
        // overwrite is false.
        if (overwrite == false && destFileInfo.Exists)
        {
            return destFileInfo;
        }

        return file.CopyTo(destFilePath, overwrite);
    }
}
