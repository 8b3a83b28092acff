namespace ALTEVEL.Core.Models.Entity
{
    /// <summary>
    /// One NOC of the switch-noc list: "host", "host:port" or "host:port/path" (a leading "https://"
    /// is allowed). The port defaults to 443 and the path to "/".
    /// </summary>
    public record NocListUri(string Host, int Port, string Path)
    {
        public static NocListUri Parse(string text)
        {
            var str = text.Trim();
            var uri = new Uri(str.Contains("://") ? str : "https://" + str);
            return new NocListUri(uri.Host, uri.Port, uri.AbsolutePath);
        }
    }
}
