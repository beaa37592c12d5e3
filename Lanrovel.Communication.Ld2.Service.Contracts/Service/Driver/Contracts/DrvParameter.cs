using Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Service.Driver.Contracts;

/// <summary>
/// A device parameter by index and subindex, read as <paramref name="DataType"/>.
/// </summary>
public sealed record DrvParameter(int Index, int SubIndex, ItemDataType DataType);
