namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

/// <summary>
/// What an item definition addresses: the parameter at Index/SubIndex, read as DataType.
/// </summary>
public sealed class ItemDefinitionConfiguration
{
    public ItemDataType DataType { get; set; }

    public int Index { get; set; }

    public int SubIndex { get; set; }

    public bool IsActive { get; set; }

    public int ByteLength { get; set; }
}
