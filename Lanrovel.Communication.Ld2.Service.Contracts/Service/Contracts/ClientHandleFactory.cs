/*
 * Hands out client handles numbered 1, 2, 3 and upward. Interlocked makes the counter safe for
 * concurrent callers, so no two callers get the same number.
 */
using Lanrovel.Communication.Ld2.Shared.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Contracts;

public sealed class ClientHandleFactory
{
    private int last;

    public ClientHandle MakeNewClientHandle() => new(Interlocked.Increment(ref last));
}
