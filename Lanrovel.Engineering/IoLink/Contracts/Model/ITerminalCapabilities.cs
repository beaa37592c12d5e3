using Lanrovel.Engineering.Parameter.Contracts.Model;

namespace Lanrovel.Engineering.IoLink.Contracts.Model
{
    /// <summary>What an IO-Link port (terminal) of a device offers.</summary>
    public interface ITerminalCapabilities
    {
        int TerminalNumber { get; }

        /// <summary>The device parameter holding the port's backup method (1 restore, 2 backup and restore); null where it has none.</summary>
        IndexId BackupMethodAddress { get; }
    }
}
