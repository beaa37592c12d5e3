/*
 * Flags for what changed on a channel. They combine, so a value of 3 means the state and the
 * configuration both changed.
 */
namespace Lanrovel.Communication.Ld2.Shared.Contracts;

[Flags]
public enum ChannelStateChangeEventType
{
    None = 0,
    StateChanged = 1,
    ConfigurationChanged = 2
}
