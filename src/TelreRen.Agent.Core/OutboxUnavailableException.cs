namespace TelreRen.Agent.Core;

/// <summary>
/// The outbox could not be read or persisted.
/// </summary>
public sealed class OutboxUnavailableException : System.IO.IOException
{
    /// <summary>
    /// Derives from IOException, so existing IOException handlers also catch this.
    /// </summary>
    public OutboxUnavailableException(string message) : base(message) { }
}
