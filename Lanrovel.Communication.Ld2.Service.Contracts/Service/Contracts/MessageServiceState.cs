using System.Collections.Concurrent;
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts;

/// <summary>
/// State of the message service shared by all its calls: the client handle of each peer and the pipes of each client.
/// </summary>
public sealed class MessageServiceState
{
    public ConcurrentDictionary<string, ClientHandle> ClientHandles { get; } = new();

    public ConcurrentDictionary<ClientHandle, Pipes> Pipes { get; } = new();
}
