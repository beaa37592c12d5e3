/*
 * Lets code that only knows the service contracts shut the host down, by passing the call to the
 * hosting lifetime's StopApplication.
 */
using Lanrovel.Communication.Ld2.Service.Contracts;

namespace Lanrovel.Communication.Ld2.Server;

public sealed class StopApplication(IHostApplicationLifetime lifetime) : IStopApplication
{
    public void Stop() => lifetime.StopApplication();
}
