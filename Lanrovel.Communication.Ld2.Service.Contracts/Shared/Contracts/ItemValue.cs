/*
 * A value with its data type and error code. As a record it compares member by member, which
 * ItemGroup uses to detect changes.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Shared.Contracts;

public sealed record ItemValue(object? Value, ItemDataType DataType, ErrorCode Error);
