/*
 * Holds two settable values, an int HardwareVersion and a string AppDevTypeFromId, with no logic
 * of its own.
 */
using Lanrovel.Engineering.Firmware.Contracts.Model;
using System.Windows.Forms;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    internal class ReadIdTagResultHandler : IReadIdTagResultHandler
    {
	    /// <summary>
	    /// Stays 0 until a caller sets it; AppDevTypeFromId likewise stays null.
	    /// </summary>
	    public int HardwareVersion { get; set; }
	    public string AppDevTypeFromId { get; set; }
	}
}
