/*
 * Format strings for the message service's log and error texts. Each {n} placeholder takes the
 * n-th argument, such as a client, peer or connection number.
 */
namespace Lanrovel.Communication.Ld2.Server.Extensions.StandardLocalization;

/// <summary>
/// Texts of the LD2 server's message service.
/// </summary>
public static class TextData
{
    public const string MessageServiceInstanceCreated = "Message service created";
    public const string ToStringMessageService = "MessageService {0}";
    public const string LogJobHandlerClientCloseFromOutside = "Client closed the channel";
    public const string ErrorMissingConnection = "No connection {0}";
    public const string ErrorMissingClientForPeer = "Peer {0} sent no client handle";
    /// <summary>
    /// Written when a client's push queue overflows and the client is closed as a result.
    /// </summary>
    public const string MessageServiceDisposePipeOverflow = "Push messages of client {0} overflowed: client closed";
}
