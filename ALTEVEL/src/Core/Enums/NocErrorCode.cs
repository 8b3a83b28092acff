namespace ALTEVEL.Core.Enums
{
    /// <summary>
    /// NOC の応答の error_code。 The reply carries the name; a name that is not listed here is Unknown.
    /// </summary>
    public enum NocErrorCode
    {
        None,
        Unknown,
        NoPassword,
        Auth,
        DohDoesNotExist,
        DohTerminated,
        UnmatchedDohVersion,
    }
}
