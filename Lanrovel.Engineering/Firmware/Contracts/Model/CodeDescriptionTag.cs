namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>The entry of the code table that a code description belongs to.</summary>
    public enum CodeDescriptionTag
    {
        NoTag,
        DeviceType,
        DevName,
        HwRevision,
        ModuleSwVersion,
        ModuleFunctionSoftware,
        EthernetModuleVersion,
        BackupRestore,
        Option1,
    }
}
