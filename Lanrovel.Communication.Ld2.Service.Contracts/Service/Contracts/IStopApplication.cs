namespace Lanrovel.Communication.Ld2.Service.Contracts;

/// <summary>
/// Ends the server program.
/// </summary>
public interface IStopApplication
{
    void Stop();
}
