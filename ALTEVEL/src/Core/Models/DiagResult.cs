namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The result of one diagnostic check: passed or not, and a text for the user.
    /// </summary>
    public record DiagResult(bool IsSuccess, string Message)
    {
        /// <summary>
        /// The text the diagnosis screen shows.
        /// </summary>
        public override string ToString() => (IsSuccess ? "OK" : "NG") + "  " + Message;
    }
}
