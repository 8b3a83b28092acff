namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// The value looked for is not there. Not derived from InvalidOperationException, as
/// GetOwnerRequest catches the two separately.
/// </summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message)
    {
    }
}
