namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>Data type of a device item (a code or an index of a device).</summary>
    public enum ItemDataType
    {
        String,
        STRINGARRAY,
    }
}
