/*
 * Tests how DeviceFunction decides whether a DeviceSetting matches a device. It uses a fake reader
 * that answers only index 2, with value 7, and fails every other index with ParameterNotFound.
 * Each test builds its setting through Setting, runs IsDeviceAsync with ReadAsync, and checks
 * IsMatch and, where it matters, the block sizes. The reads list keeps every parameter asked for,
 * so a test can see which reads happened and in what order.
 */
using Lanrovel.Communication.Ld2.Service.Contracts.Handles;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Contracts.Results;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Contracts;
using Lanrovel.Communication.Ld2.Service.Driver.Polyfill.Dynamic.Compiled;
using Lanrovel.Logging;
using Xunit;

namespace Ld2Server.Tests;

public class DeviceFunctionTests
{
    /// <summary>
    /// Gets each parameter handed to ReadAsync, in call order, across every IsDeviceAsync call in
    /// one test method.
    /// </summary>
    private readonly List<DrvParameter> reads = [];

    [Fact]
    public async Task AFailedReadOrTransformEndsTheTestWithoutMatch()
    {
        // Parameter a (index 1) fails to read. The check below shows that b (index 2) is then
        // never read, so the failed read ends the test before the later parameter.
        var missing = Setting("a > 0", new ParameterSetting { OrderNumber = 1, Index = 1, VariableName = "a" }, new ParameterSetting { OrderNumber = 2, Index = 2, VariableName = "b" });
        Assert.False((await new DeviceFunction(missing, new Log()).IsDeviceAsync(ReadAsync)).IsMatch);
        // Must come before the later calls in this method, since they add their own reads to the
        // same list.
        Assert.Equal([1], reads.Select(r => r.Index));

        // b reads 7, so 10 / (b - 7) divides by zero; the expected outcome is no match, not an
        // exception.
        var divideByZero = Setting("b > 0", new ParameterSetting { OrderNumber = 1, Index = 2, VariableName = "b", ValueExpression = "10 / (b - 7)" });
        Assert.False((await new DeviceFunction(divideByZero, new Log()).IsDeviceAsync(ReadAsync)).IsMatch);

        // A transform that does not parse, and one on a read that failed (a + 1 would give 1)
        var unparsable = Setting("b > 0", new ParameterSetting { OrderNumber = 1, Index = 2, VariableName = "b", ValueExpression = "b +" });
        Assert.False((await new DeviceFunction(unparsable, new Log()).IsDeviceAsync(ReadAsync)).IsMatch);
        var transformedMissing = Setting("a == 1", new ParameterSetting { OrderNumber = 1, Index = 1, VariableName = "a", ValueExpression = "a + 1" });
        Assert.False((await new DeviceFunction(transformedMissing, new Log()).IsDeviceAsync(ReadAsync)).IsMatch);
    }

    [Fact]
    public async Task WithoutFinalExpressionNoDeviceMatches()
    {
        // An empty final expression gives no match even though b's own test, b == 7, holds.
        var setting = Setting("", new ParameterSetting { OrderNumber = 1, Index = 2, VariableName = "b", BooleanExpression = "b == 7" });
        Assert.False((await new DeviceFunction(setting, new Log()).IsDeviceAsync(ReadAsync)).IsMatch);
        // The same setting object is changed and run again; with b reading 7 the final expression
        // now holds.
        setting.BooleanExpression = "b == 7";
        Assert.True((await new DeviceFunction(setting, new Log()).IsDeviceAsync(ReadAsync)).IsMatch);
    }

    [Fact]
    public async Task AnUnknownTestBeforeTheLastParameterGivesTheBlockSizeOfTheExpression()
    {
        // The final expression is false, yet the result below is a match; b's test is marked
        // SuccessIsFail and comes before c, the last parameter.
        var setting = Setting("false", new ParameterSetting { OrderNumber = 1, Index = 2, VariableName = "b", BooleanExpression = "b == 7", ResultBehaviour = ParameterResultBehaviour.SuccessIsFail }, new ParameterSetting { OrderNumber = 2, Index = 3, VariableName = "c" });
        // With the fixed read size set to 0, the expected 7 must come from the expression, and
        // equals b's read value. The write size stays at the 1 set by Setting.
        setting.MaxReadBlockSize = 0;
        setting.MaxReadBlockSizeExpression = "b + c";
        var result = await new DeviceFunction(setting, new Log()).IsDeviceAsync(ReadAsync);
        Assert.Equal((true, 7, 1), (result.IsMatch, result.MaxReadBlockSize, result.MaxWriteBlockSize));
    }

    /// <summary>
    /// Forces every parameter's DataType to Int and fixes both block sizes at 1, so tests state
    /// only the expression and the parameters.
    /// </summary>
    private static DeviceSetting Setting(string expression, params ParameterSetting[] parameters)
    {
        foreach (var parameter in parameters)
        {
            parameter.DataType = ItemDataType.Int;
        }
        return new DeviceSetting { DeviceType = "test", BooleanExpression = expression, MaxReadBlockSize = 1, MaxWriteBlockSize = 1, Parameters = [.. parameters] };
    }

    /// <summary>
    /// A device that has parameter 2 (value 7) only.
    /// </summary>
    private Task<ReadSingleResult> ReadAsync(DrvParameter parameter)
    {
        // Recorded before answering, so failed reads are listed too.
        reads.Add(parameter);
        // Index 2 is the only index that gets a value; every other index gets ParameterNotFound
        // with the DeviceError category.
        return Task.FromResult(parameter.Index == 2
            ? new ReadSingleResult(parameter, 7, true)
            : new ReadSingleResult(parameter, SoltanoError.ParameterNotFound, SoltanoErrorCategory.DeviceError, true));
    }
}
