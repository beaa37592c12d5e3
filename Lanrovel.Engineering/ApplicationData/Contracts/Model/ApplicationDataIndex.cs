namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>The values an application data file states about itself (its manifest).</summary>
    public enum ApplicationDataIndex
    {
        /// <summary>The controller's folder that takes the PLC export.</summary>
        Ida_PlcDesignerExportFolder,

        /// <summary>The controller's folder that takes the visualisation export.</summary>
        Ida_VisiWinNetExportFolder,
    }
}
