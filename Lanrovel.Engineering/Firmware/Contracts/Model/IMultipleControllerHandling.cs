namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>A firmware that holds images for several controllers of one device.</summary>
    public interface IMultipleControllerHandling
    {
        /// <summary>The controllers the firmware holds images for, one bit each.</summary>
        ushort Content { get; }

        /// <summary>The controllers the user chose to load.</summary>
        ushort UserSelectionContent { get; }

        ReadOnlyCollection<ILfwFileSingle> GenerateBinList();
    }
}
