/*
 * Describes an item definition: its handle, its data type, and the index and subindex of the
 * parameter it addresses.
 */
namespace Lanrovel.Communication.Ld2.Service.Contracts.Handles;

public sealed record ItemDefinitionInfo(ItemDefinitionHandle Handle, ItemDataType DataType, int Index, int SubIndex);
