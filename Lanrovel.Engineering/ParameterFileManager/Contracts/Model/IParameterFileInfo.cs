namespace Lanrovel.Engineering.ParameterFileManager.Contracts.Model
{
    /// <summary>A parameter file as read: its values by set, not yet checked against a device.</summary>
    public interface IParameterFileInfo
    {
        string FileName { get; }
    }
}
