/*
 * Models one entry of the device settings JSON array and loads the whole file into a list. Each
 * entry carries a device type, expression strings, block sizes and its parameter settings. Fields
 * missing from the JSON keep the defaults set here: empty strings, Int as the block size type,
 * zero sizes and no parameters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;

namespace Lanrovel.Communication.Ld2.Service.Driver.Polyfill;

/// <summary>
/// A device setting as the device settings file (a JSON array of these) holds it.
/// </summary>
public sealed class DeviceSetting : IDeviceSetting
{
    /// <summary>
    /// The string enum converter lets enum values such as BlockSizeDataType be written by name in
    /// the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };

    public string DeviceType { get; set; } = "";

    public string BooleanExpression { get; set; } = "";

    public string MaxReadBlockSizeExpression { get; set; } = "";

    public string MaxWriteBlockSizeExpression { get; set; } = "";

    public ItemDataType BlockSizeDataType { get; set; } = ItemDataType.Int;

    public int MaxReadBlockSize { get; set; }

    public int MaxWriteBlockSize { get; set; }

    public List<ParameterSetting> Parameters { get; set; } = [];

    /// <summary>
    /// Callers that use the interface see the parameters only as a read-only sequence.
    /// </summary>
    IEnumerable<IParameterSetting> IDeviceSetting.Parameters => Parameters;

    /// <summary>
    /// A file holding the JSON literal null yields an empty list. A missing file or invalid JSON
    /// throws.
    /// </summary>
    public static List<DeviceSetting> Load(string path) => JsonSerializer.Deserialize<List<DeviceSetting>>(File.ReadAllText(path), Options) ?? [];
}
