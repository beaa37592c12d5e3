/*
 * An item value tagged with the handle of its item, in the form it is returned or pushed to a
 * client.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Shared.Contracts;

public sealed record ItemValueWithHandle(object? Value, ItemHandle Handle, ItemDataType DataType, ErrorCode Error);
