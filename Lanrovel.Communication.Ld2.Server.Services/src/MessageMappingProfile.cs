/*
 * Defines the AutoMapper maps that turn the LD2 service's handles, infos and item values into gRPC
 * protocol messages and back. Handle types map both ways by member name. Conversions for file
 * handles, error codes, timestamps, data types and dynamic values are registered once and then
 * serve wherever such members appear in the larger maps. Responses are built from their requests,
 * so any member that both share, such as a handle or a path, is echoed back.
 */
using AutoMapper;
using Google.Protobuf;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;
using Lanrovel.AdapterProtocol.gRPC.Generated;
using Lanrovel.Communication.Ld2.Service.Contracts.Cache;
using Lanrovel.Communication.Ld2.Service.Contracts.Devices.FileAccess;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Extensions;
using Lanrovel.Communication.Ld2.Shared.Contracts;
using Handles = Lanrovel.Communication.Ld2.Service.Contracts.Handles;

namespace Lanrovel.Communication.Ld2.Server.Services;

/// <summary>
/// Maps between the LD2 service contracts and the protocol's messages for <see cref="MessageService"/>.
/// A response made from its request takes over the members of the same name (handles, paths).
/// </summary>
public class MessageMappingProfile : Profile
{
    public MessageMappingProfile()
    {
        // ReverseMap also registers the opposite direction, so handles travel both to and from the
        // protocol.
        CreateMap<ChannelHandle, Handles.ChannelHandle>().ReverseMap();
        CreateMap<ConnectionHandle, Handles.ConnectionHandle>().ReverseMap();
        CreateMap<ItemDefinitionHandle, Handles.ItemDefinitionHandle>().ReverseMap();
        CreateMap<ItemGroupHandle, Handles.ItemGroupHandle>().ReverseMap();
        CreateMap<ItemHandle, Handles.ItemHandle>().ReverseMap();
        // A plain int becomes a FileHandle wherever a mapped target member has that type.
        CreateMap<int, FileHandle>().ConvertUsing(v => new FileHandle(v));
        CreateMap<ErrorCode, uint>().ConvertUsing(e => e.Value);
        // Timestamp.ToDateTime yields a DateTime of UTC kind.
        CreateMap<Timestamp, DateTime>().ConvertUsing(t => t.ToDateTime());
        // Dynamic values go through ToValue and FromValue, and a null object maps to a null Value.
        CreateMap<object, Value>().ConvertUsing(o => ToValue(o)!);
        CreateMap<Value, object>().ConvertUsing(v => FromValue(v)!);
        // Picks the first Handles.ItemDataType whose CLR type equals the given type and casts it
        // to the protocol enum, keeping its numeric value. A type with no match yields the enum's
        // default, 0.
        CreateMap<Type, ItemDataType>().ConvertUsing(t => (ItemDataType)Enum.GetValues<Handles.ItemDataType>().FirstOrDefault(d => d.ToClrType() == t));

        // The info's Id fills the protocol's Identification, and the other members map by name.
        CreateMap<Handles.ChannelInfo, ChannelInfo>().ForMember(d => d.Identification, o => o.MapFrom(s => s.Id));
        CreateMap<Handles.ConnectionInfo, ConnectionInfo>();
        // The protocol keeps index and sub-index as the Major and Minor of one ItemAddress, and
        // the configuration map below splits them back apart.
        CreateMap<Handles.ItemDefinitionInfo, ItemDefinitionInfo>()
            .ForMember(d => d.HandleItemDefinition, o => o.MapFrom(s => s.Handle))
            .ForMember(d => d.Address, o => o.MapFrom(s => new ItemAddress { Major = s.Index, Minor = s.SubIndex }));
        CreateMap<ItemDefinitionConfiguration, Handles.ItemDefinitionConfiguration>()
            .ForMember(d => d.Index, o => o.MapFrom(s => s.Address.Major))
            .ForMember(d => d.SubIndex, o => o.MapFrom(s => s.Address.Minor));
        // Flattens an item: its own handle, its definition's handle, and the data type, value and
        // error of its current value become top-level members.
        CreateMap<IItem, ItemValueWithHandlePair>()
            .ForMember(d => d.HandleItem, o => o.MapFrom(s => s.Handle))
            .ForMember(d => d.HandleDefintion, o => o.MapFrom(s => s.Definition.Handle))
            .ForMember(d => d.DataType, o => o.MapFrom(s => s.Value.DataType))
            .ForMember(d => d.Value, o => o.MapFrom(s => s.Value.Value))
            .ForMember(d => d.Error, o => o.MapFrom(s => s.Value.Error));
        // Both item value messages take their handle from Handle, and the remaining members map by
        // name.
        CreateMap<ItemValueWithHandle, ItemDataChangeEntry>().ForMember(d => d.HandleItem, o => o.MapFrom(s => s.Handle));
        CreateMap<ItemValueWithHandle, ItemReadResponse>().ForMember(d => d.HandleItem, o => o.MapFrom(s => s.Handle));
        CreateMap<ItemDefinitionAndValue, ItemDefinitionReadResponse>()
            .ForMember(d => d.HandleItem, o => o.MapFrom(s => s.Handle))
            .ForMember(d => d.DataType, o => o.MapFrom(s => s.Value.DataType))
            .ForMember(d => d.Value, o => o.MapFrom(s => s.Value.Value))
            .ForMember(d => d.Error, o => o.MapFrom(s => s.Value.Error));

        CreateMap<AdapterCommandRequest, AdapterCommandResponse>();
        CreateMap<AdapterSetOperationModeRequest, AdapterSetOperationModeResponse>();
        CreateMap<AddItemsRequest, AddItemsResponse>();
        CreateMap<AvailableConnectionsRequest, AvailableConnectionsResponse>();
        CreateMap<BulkReadDefinitionRequest, BulkReadDefinitionResponse>();
        CreateMap<BulkReadRequest, BulkReadResponse>();
        // The per-item results are built from the request's ItemRequests, so a map from that
        // element type to the response element type must exist.
        CreateMap<BulkWriteDefinitionRequest, BulkWriteDefinitionResponse>().ForMember(d => d.ItemResponses, o => o.MapFrom(s => s.ItemRequests));
        CreateMap<BulkWriteRequest, BulkWriteResponse>().ForMember(d => d.ItemResponses, o => o.MapFrom(s => s.ItemRequests));
        CreateMap<ChangeCurrentDirectoryRequest, ChangeCurrentDirectoryResponse>();
        // Closing, opening and querying a channel all answer with the same ChannelStateResponse.
        CreateMap<ChannelCloseRequest, ChannelStateResponse>();
        CreateMap<ChannelOpenRequest, ChannelStateResponse>();
        CreateMap<ChannelStateRequest, ChannelStateResponse>();
        CreateMap<ConfigurationRequest, ConfigurationResponse>();
        CreateMap<ConnectionOpenCloseRequest, ConnectionOpenCloseResponse>();
        CreateMap<CreateItemDefinitionRequest, CreateItemDefinitionResponse>();
        CreateMap<DeleteDirectoryRequest, DeleteDirectoryResponse>();
        CreateMap<DeleteFileRequest, DeleteFileResponse>();
        CreateMap<DirectorySizeRequest, DirectorySizeResponse>();
        CreateMap<FileExistsRequest, FileExistsResponse>();
        CreateMap<FileSizeRequest, FileSizeResponse>();
        CreateMap<GetConnectionRequest, GetConnectionResponse>();
        CreateMap<ItemDefinitionWriteRequest, ItemDefinitionWriteResponse>();
        CreateMap<ItemGroupCloseRequest, ItemGroupCloseResponse>();
        CreateMap<ItemGroupEnableRequest, ItemGroupEnableResponse>();
        CreateMap<ItemGroupRebaseRequest, ItemGroupRebaseResponse>();
        CreateMap<ItemGroupSetTimeRequest, ItemGroupSetTimeResponse>();
        CreateMap<ItemWriteRequest, ItemWriteResponse>();
        CreateMap<ReadDirectoryRequest, ReadDirectoryResponse>();
        CreateMap<RemoveConnectionRequest, RemoveConnectionResponse>();
        CreateMap<RemoveItemDefinitionRequest, RemoveItemDefinitionResponse>();
        CreateMap<RemoveItemsRequest, RemoveItemsResponse>();
        CreateMap<ScanRequest, ScanResponse>();
        CreateMap<WriteFileInitRequest, WriteFileInitResponse>();
    }

    /// <summary>
    /// A value in the protocol's form: small integers in the int field, uint and long in the long field; none for null.
    /// </summary>
    private static Value? ToValue(object? value) => value switch
    {
        null => null,
        byte or sbyte or short or ushort or int => new Value { NumberIntValue = Convert.ToInt32(value) },
        uint or long => new Value { NumberLongValue = Convert.ToInt64(value) },
        ulong u => new Value { NumberUlongValue = u },
        float or double or decimal => new Value { NumberDoubleValue = Convert.ToDouble(value) },
        bool b => new Value { BoolValue = b },
        string or char => new Value { StringValue = value.ToString() },
        DateTime d => new Value { DateTime = Timestamp.FromDateTime(d.ToUniversalTime()) },
        byte[] bytes => new Value { ByteArrayValue = ByteString.CopyFrom(bytes) },
        _ => throw new NotSupportedException($"No protocol value for {value.GetType()}")
    };

    /// <summary>
    /// Reverses ToValue by the oneof case that is set, so widened types come back widened: a short
    /// sent as NumberIntValue returns as int, a uint as long, a float as double and a char as a
    /// string. A list is read element by element through this same method into an object array, and
    /// a value with no case set gives null.
    /// </summary>
    private static object? FromValue(Value value) => value.KindCase switch
    {
        Value.KindOneofCase.NumberIntValue => value.NumberIntValue,
        Value.KindOneofCase.NumberLongValue => value.NumberLongValue,
        Value.KindOneofCase.NumberUlongValue => value.NumberUlongValue,
        Value.KindOneofCase.NumberDoubleValue => value.NumberDoubleValue,
        Value.KindOneofCase.StringValue => value.StringValue,
        Value.KindOneofCase.BoolValue => value.BoolValue,
        Value.KindOneofCase.ListValue => value.ListValue.Values.Select(FromValue).ToArray(),
        Value.KindOneofCase.DateTime => value.DateTime.ToDateTime(),
        Value.KindOneofCase.ByteArrayValue => value.ByteArrayValue.ToByteArray(),
        _ => null
    };
}
