namespace ALTEVEL.Core.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Null for null or "", else the string itself.
        /// </summary>
        public static string? NullIfEmpty(this string? str)
        {
            return string.IsNullOrEmpty(str) ? null : str;
        }
    }
}
