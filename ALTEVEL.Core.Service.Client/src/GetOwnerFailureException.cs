/*
 * Exception type for a failed owner lookup in the service; both constructors fall back to one
 * shared default message.
 */
using System;

namespace ALTEVEL.Core.Service.Client;

public class GetOwnerFailureException : Exception
{
    private const string defaultMessage = "An exception occurred while running \"GwtOwner\" in service.";

    public GetOwnerFailureException(string message = defaultMessage, Exception? innerException = null) : base(message, innerException)
    {
    }

    /// <summary>
    /// Wraps a caught cause while keeping the default message, without passing the message
    /// explicitly.
    /// </summary>
    public GetOwnerFailureException(Exception innerException) : base(defaultMessage, innerException)
    {
    }
}
