/*
 * A message as a numeric id together with its text.
 */
namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>A numbered message.</summary>
    public interface IMessageHandler
    {
        int MessageId { get; }

        string Message { get; }
    }
}
