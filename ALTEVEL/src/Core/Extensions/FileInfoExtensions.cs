namespace ALTEVEL.Core.Extensions
{
    public static class FileInfoExtensions
    {
        /// <summary>
        /// Deletes the file even when it is read-only. A missing file is no error.
        /// </summary>
        public static void DeleteForce(this FileInfo file)
        {
            file.Refresh();
            if (!file.Exists)
            {
                return;
            }
            if (file.IsReadOnly)
            {
                file.IsReadOnly = false;
            }
            file.Delete();
        }
    }
}
