/*
 * Simulates a device link for four device types without real bus traffic: connect, disconnect and
 * frame calls return fresh results at once, and reads and writes only sleep for a configured time.
 * Each read goes from ReadParameter or ReadParameters through GetValue, which picks a per-type
 * table by the configured type string. Each table returns fixed strings or numbers for known
 * indexes and null for others it names, and otherwise falls through to GetValueByType for a random
 * value of the parameter's data type. Writes are logged and acknowledged but never stored, so a
 * later read never returns a written value.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Soltano.Driver.Contracts;
using Soltano.Driver.Common;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Driver.Simulation
{
  public class LinkSimulation : LinkCommon
  {
    // constants
    private const ushort CGciIndex = (ushort) 0x2189;

    // vars
    private readonly string _type;
    /// <summary>
    /// Both delays are milliseconds passed to Thread.Sleep. The per-parameter delay is applied in
    /// tenths: a batch adds count times this value divided by 10.
    /// </summary>
    private readonly int    _readDelayPerParameter;
    private readonly int    _readDelayPerAccess;

    // values simulation
    private readonly Random _random;
    /// <summary>
    /// Toggled on every GetValueByType call and shared by all parameters and batches, so
    /// consecutive random values alternate between the two branches of each data-type case.
    /// </summary>
    private          bool   _sign;

    /// <summary>
    /// Requires the keys "type", "readDelayPerAccess" and "readDelayPerParameter" in configData; a
    /// missing key throws from the dictionary indexer and a non-numeric delay throws from
    /// Convert.ToInt32. The type is not checked here, so an unknown type only shows up when a value
    /// is read.
    /// </summary>
    public LinkSimulation(string connection, Dictionary<string, string> configData, DriverCommon parent, ISoltanoLog log)
      :base (parent, configData, log, LogCat.Simulation)
    {
      Log.RStd?.Std(
        "create", connection, LogMask,
        funcName: ".ctor"
      );

      // The connection string becomes the link Id, which also forms the simulated controller names
      // such as "8400-sim-" followed by the Id.
      Id = connection;
      _type = configData["type"];
      _readDelayPerAccess    = Convert.ToInt32(configData["readDelayPerAccess"]);
      _readDelayPerParameter = Convert.ToInt32(configData["readDelayPerParameter"]);

      _random = new Random();

      Log.ROn?.On(
        Id, _type, _readDelayPerAccess, _readDelayPerParameter, LogMask,
        funcName: ".ctor"
      );
    }

    #region LinkBase overrides
    /// <summary>
    /// No connection is opened, so connecting and disconnecting can be repeated in any order.
    /// </summary>
    public override  DriverResult Connect()
    {
      Log.RNeop?.Neop(
        "enter/leave", Id, 0, LogMask,
        funcName: nameof(Connect)
      );

      return new DriverResult();
    }

    public override DriverResult Disconnect()
    {
      Log.RNeop?.Neop(
        "enter/leave", Id, 0, LogMask,
        funcName: nameof( Disconnect)
      );

      return new DriverResult();
    }

    protected override DriverResult ConnectBus()
    {
      Log.RNeop?.Neop(
        "enter/leave", Id, 0, LogMask,
        funcName: nameof(ConnectBus)
      );

      return new DriverResult();
    }

    protected override DriverResult DisconnectBus()
    {
      Log.RNeop?.Neop(
        "enter/leave", Id, 0, LogMask,
        funcName: nameof(DisconnectBus)
      );

      return new DriverResult();
    }

    /// <summary>
    /// Every call sleeps the per-access delay first, even for the rejected index. force is not used
    /// by the simulation.
    /// </summary>
    public override DrvReadParameterResult ReadParameter( DrvParameter parameter, bool force = false )
    {
      Log.RNeop?.Neop(
        "enter", parameter.Id, LogMask, LogCat.Link,
        funcName: nameof(ReadParameter)
      );

      // wait for simulation of access time
      Thread.Sleep(_readDelayPerAccess);

      if (parameter.Index == CGciIndex)
      {
        Log.ROn?.Abort(
          "invalid request", parameter.Id, LogMask, LogCat.Link,
          funcName:                        nameof(ReadParameter)
        );

        return new DrvReadParameterResult( parameter, 0xDDE11008u );
      }

      // A null value covers both an index the device table maps to null and an unknown device
      // type; both become error code 0xDDE1100Au instead of a result carrying a value.
      var value = GetValue(parameter);

      if (value != null)
      {
        Log.RStd?.Std(
          "leave", parameter.Id, value, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(ReadParameter)
        );

        return new DrvReadParameterResult(parameter, value);
      }

      Log.ROn?.Abort(
        parameter.Id, "null", 0xDDE1100Au, LogMask, LogCat.Link,
        funcName: nameof(ReadParameter)
      );

      return new DrvReadParameterResult(parameter, 0xDDE1100Au );
    }

    /// <summary>
    /// Returns a result for the parameter without waiting and without keeping the value.
    /// </summary>
    public override DrvWriteParameterResult WriteParameter( DrvWriteParameterRequest valuePerParameter )
    {
      Log.RNeop?.Neop(
        "enter/leave", valuePerParameter.Parameter.Id, valuePerParameter.Value, LogMask, LogCat.Link,
        funcName: nameof(WriteParameter)
      );

      return new DrvWriteParameterResult( valuePerParameter.Parameter );
    }

    /// <summary>
    /// The cast needs a collection, because the count is taken before enumerating; a lazy sequence
    /// that is not an ICollection throws InvalidCastException.
    /// </summary>
    public override DrvReadParametersResult ReadParameters( IEnumerable<DrvParameter> parameters )
    {
      var paraCount = ( (ICollection<DrvParameter>)parameters ).Count;

      Log.RNeop?.Neop(
        "enter", paraCount, LogMask, LogCat.Link,
        funcName: nameof(ReadParameters)
      );

      // wait for simulation of access time
      Thread.Sleep( _readDelayPerAccess + paraCount * _readDelayPerParameter / 10);

      var result = new List<DrvReadParameterResult>();
      // Numbers only the string values in a batch, starting at 1, so the first string read becomes
      // "1-E84AFGHC" and a later string gets "2-"; values that are not strings do not advance the
      // counter.
      var cnt = 1;
      foreach ( var parameter in parameters)
      {
        var value = GetValue( parameter );
        if (value is string)
        {
          value = cnt + "-" + value;
          cnt++;
        }
        Log.RStd?.Std(
          "put", parameter.ParamId, value, LogMask, LogCat.Link,
          funcName: nameof(ReadParameters)
        );
        // Unlike ReadParameter, a null value is passed into the result as is, with no error code,
        // and the rejected index is not checked in batches.
        result.Add( new DrvReadParameterResult( parameter, value) );
      }

      Log.RNeop?.Neop(
        "leave", paraCount, LogMask, LogCat.Link,
        funcName: nameof(ReadParameters)
      );

      return new DrvReadParametersResult(result);
    }

    public override DrvWriteParametersResult WriteParameters( ICollection<DrvWriteParameterRequest> valuesPerParameters )
    {
      Log.RNeop?.Neop(
        "enter", valuesPerParameters.Count, LogMask, LogCat.Link,
        funcName: nameof(WriteParameters)
      );

      // wait for simulation of access time
      Thread.Sleep( _readDelayPerAccess + valuesPerParameters.Count * _readDelayPerParameter / 10);

      var result = new List<DrvWriteParameterResult>();
      foreach (var request in valuesPerParameters)
      {
        Log.RStd?.Std(
          "got", request.Parameter.ParamId, request.Value, LogMask, LogCat.Link,
          funcName: nameof(WriteParameters)
        );
        result.Add(new DrvWriteParameterResult(request.Parameter));
      }

      Log.RNeop?.Neop(
        "leave", result.Count, LogMask, LogCat.Link,
        funcName: nameof(WriteParameters)
      );

      return new DrvWriteParametersResult(result);
    }

    /// <summary>
    /// The simulation never reports an error code as a connection error.
    /// </summary>
    public override bool IsConnectionError( uint errCode)
    {
      return false;
    }
    #endregion LinkBase overrrides

    #region AmsCommon overrides
    /// <summary>
    /// No bytes are sent or received; both frame calls ignore their arguments and return at once.
    /// </summary>
    public override TxFrameRes TransmitRqstFrame(byte[] data, int timeout)
    {
      return new TxFrameRes(new DriverResult());
    }

    public override RxFrameRes ReceiveRespFrame(uint bufferSize, int timeout)
    {
      return new RxFrameRes(new DriverResult());
    }
    #endregion AmsCommon overrides


    // test value simulation
    private object GetValue(DrvParameter parameter)
    {
      Log.RNeop?.Neop( 
        "enter", Id, _type, parameter.Id, LogMask, LogCat.Link,
        funcName: nameof(GetValue)
      );

      // ToUpper makes the match case-insensitive, so "i950" and "I950" select the same table.
      switch (_type.ToUpper())
      {
      case "8400":
        return Get8400Value( parameter);
      case "9400":
        return Get9400Value( parameter);
      case "I950":
        return GetI950Value( parameter);
      case "I550":
        return GetI550Value( parameter);
      }

      Log.ROn?.Abort(
        "invalid device type", Id, _type, parameter.Id, LogMask, LogCat.Link,
        funcName: nameof(GetValue)
      );

      // ReadParameter turns this null into error code 0xDDE1100Au; ReadParameters returns it as a
      // null value.
      return null;
    }

    /// <summary>
    /// Each index maps to a fixed answer or to null; the default case, and so every index not
    /// listed, gets a random value from GetValueByType.
    /// </summary>
    private object Get8400Value(DrvParameter parameter)
    {
      switch ( parameter.Index )
      {
      case 24375:
        Log.RData?.On( "leave, F", Id, parameter.Id, "E84AFGHC", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return "E84AFGHC";
      case 24476:
        Log.RData?.On( "leave", parameter.Id, "F", "20.00.00.00", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return "20.00.00.00";
      // Subindex 6 returns "unknown"; every other subindex of this index returns the same part
      // name.
      case 24372:
        if (parameter.SubIndex==6)
        {
          Log.RData?.On( "leave", parameter.Id, "F", "unknown", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
          return "unknown"; // HW Version
        }
        Log.RData?.On( "leave", parameter.Id, "F", "E84AYCERV", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return "E84AYCERV";
      case 8192:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return null; // CNG_UNKNOW_CBG
      case 4096:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return null; // CNG_UNKNOW_CBG
      case 4120:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return null; // FGHC_DIAG_CTRL_BOOT_INFO
      case 24572:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return null; // CCF_BASE_LAYOUT_COMBI
      case 10675:
        Log.RData?.On( "leave", parameter.Id, "F", "E84AFYER", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return "E84AFYER"; //BL CU
      case 10673:
        Log.RData?.On( "leave", parameter.Id, "F", "02.08.00.00", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return "02.08.00.00"; //Main Software Version
      case 24376:
        var str = "8400-sim-" + Id; // Controller Name
        Log.RData?.On( "leave", parameter.Id, "F", str, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return str;
      // Boxed as int here, whereas the 9400 table returns the same index as a ushort.
      case 24425:
        Log.RData?.On( "leave", parameter.Id, "F", 10176, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return 10176; // CCF_USED_FUNCTIONS
      default:
        var target = GetValueByType( parameter );
        Log.RData?.On( "leave", parameter.Id, "R", target, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get8400Value) );
        return target;
      }
    }

    /// <summary>
    /// Same index layout as the 8400 table, but index 24372 is decided per subindex and several
    /// extra indexes map to null.
    /// </summary>
    private object Get9400Value(DrvParameter parameter)
    {
      switch ( parameter.Index )
      {
      case 24375:
        Log.RData?.On( "leave, F", Id, parameter.Id, "E94AFHB", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return "E94AFHB";
      case 24476:
        Log.RData?.On( "leave", parameter.Id, "F", "02.00.05.00", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return "02.00.05.00";
      case 24372:
        // Subindexes 3 to 7 give fixed strings; any other subindex gets a random value of the
        // parameter's data type.
        switch (parameter.SubIndex)
        {
        case 7:
          Log.RData?.On( "leave", parameter.Id, "F", "E94ASHE0034", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
          return "E94ASHE0034"; // HW Version
        case 3:
          Log.RData?.On( "leave", parameter.Id, "F", "E94AYCEO", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
          return "E94AYCEO";   
        case 4:
          Log.RData?.On( "leave", parameter.Id, "F", "E94AYCEN", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
          return "E94AYCEN";
        case 5:
          Log.RData?.On( "leave", parameter.Id, "F", "E94AYM33", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
          return "E94AYM33"; // BL_PART_NAME_COM
        case 6:
          Log.RData?.On( "leave", parameter.Id, "F", "E94AYAA", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
          return "E94AYAA"; // BL_PART_NAME_AME
        default:
          var subTarget = GetValueByType( parameter );
          Log.RData?.On( "leave", parameter.Id, "R", subTarget, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
          return subTarget;
        }
        break;
      case 8192:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return null; // CNG_UNKNOW_CBG
      case 4096:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return null; // CNG_UNKNOW_CBG
      case 4120:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return null; // FGHC_DIAG_CTRL_BOOT_INFO
      case 24572:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return null; // CCF_BASE_LAYOUT_COMBI
      case 10673:
        Log.RData?.On( "leave", parameter.Id, "F", "01.01.02.00", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return "01.01.02.00"; // Main Software Version
      case 9673:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return null; // BL_CU_VERSION
      case 8673:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return null; //BL_SW_VERSION
      // Includes the link Id, so each simulated connection reports its own controller name.
      case 24376:
        var str = "9400-sim-" + Id; // Controller Name
        Log.RData?.On( "leave", parameter.Id, "F", str, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return str;
      case 24425:
        Log.RData?.On( "leave", parameter.Id, "F", 6338, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return (ushort)6338; // CCF_USED_FUNCTIONS
      default:
        var target = GetValueByType( parameter );
        Log.RData?.On( "leave", parameter.Id, "R", target, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(Get9400Value) );
        return target;
      }
    }

    /// <summary>
    /// The I950 table uses partly different indexes from the 8400 and 9400 tables: the controller
    /// name sits at 8193 and the used-functions value at 24641.
    /// </summary>
    private object GetI950Value(DrvParameter parameter)
    {
      switch ( parameter.Index )
      {
      case 24375:
        Log.RData?.On( "leave, F", Id, parameter.Id, null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return null; // ACP10_LIVE_IMAGE_ID
      case 24373:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return null; //ACP10_OBJECT_DIR
      case 24482:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return null; // ACP10_SYSTEM_INFO_VERSION
      case 8192:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return null; // ACP10_FW_VARIANT
      case 4096:
        // The logged constant is an int, while the returned value is boxed as uint.
        Log.RData?.On( "leave", parameter.Id, "F", 0x01020192, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return 0x01020192u; // ACP10_CNG_FIRMWARE_VERSION
      case 4120:
        // Subindexes 1 to 3 return fixed uint values; any other subindex falls back to a random
        // value.
        switch (parameter.SubIndex)
        {
        case 1:
          Log.RData?.On( "leave", parameter.Id, "F", 0x3B, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
          return 0x0000003Bu; // ACP10_CNG_BOOT_INFO_VEND_2
        case 2:
          Log.RData?.On( "leave", parameter.Id, "F", 0x19004000, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
          return 0x19004000u; // ACP10_CNG_BOOT_INFO_VEND_2
        case 3:
          Log.RData?.On( "leave", parameter.Id, "F", 0x00010100, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
          return 0x00010100u; // ACP10_CNG_BOOT_INFO_VEND_1
        default:
          var subTarget = GetValueByType( parameter );
          Log.RData?.On( "leave", parameter.Id, "R", subTarget, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
          return subTarget;
        }                                                    break;
      case 4106:
        Log.RData?.On( "leave", parameter.Id, "F", "1.1.3.816 (release)", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return "1.1.3.816 (release)"; // ACP10_CNG_SWAPP
      case 24572:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return null; //ACP10_CCF_LAYOUT_MAP_COMBI
      case 8193:
        var str = "i950-sim-" + Id; // ACP10_CNG_INIT_OK
        Log.RData?.On( "leave", parameter.Id, "F", str, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return str;
      case 24641:
        Log.RData?.On( "leave", parameter.Id, "F", 0x688, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return (ushort)0x688;   // ACP10_CCF_USED_FUNCTIONS
      default:
        var target = GetValueByType( parameter );
        Log.RData?.On( "leave", parameter.Id, "R", target, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI950Value) );
        return target;
      }
    }

    /// <summary>
    /// The I550 table shares most indexes with the I950 table, but index 8192 returns strings for
    /// two subindexes and index 4120 returns null.
    /// </summary>
    private object GetI550Value(DrvParameter parameter)
    {
      switch ( parameter.Index )
      {
      case 24375:
        Log.RData?.On( "leave, F", Id, parameter.Id, null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return null; // ACP10_LIVE_IMAGE_ID
      case 24373:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return null; //ACP10_OBJECT_DIR
      case 24482:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return null; // ACP10_SYSTEM_INFO_VERSION
      case 8192:
        // Only subindexes 4 and 5 return fixed strings; every other subindex of 8192 continues to
        // the random value below.
        switch (parameter.SubIndex)
        {
        case 4:
          Log.RData?.On( "leave", parameter.Id, "F", "05.01.00.24", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
          return "05.01.00.24"; // CNG_OS_FIRMWARE_VERSION
        case 5:
          Log.RData?.On( "leave", parameter.Id, "F", "IOFW51AR10", LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
          return "IOFW51AR10"; // CNG_OS_CUST_INFO
        }
        var subTarget = GetValueByType( parameter );
        Log.RData?.On( "leave", parameter.Id, "R", subTarget, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return subTarget;                                                   
      case 4096:
        Log.RData?.On( "leave", parameter.Id, "F", 0x01020192, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return 0x01020192u; // ACP10_CNG_FIRMWARE_VERSION
      case 4120:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return null; // ACP10_CNG_BOOT_INFO_VEND_1
      case 24572:
        Log.RData?.On( "leave", parameter.Id, "F", null, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return null; // ACP10_CCF_LAYOUT_MAP_COMBI
      case 8193:
        var str = "i550-sim-" + Id; // Controller Name
        Log.RData?.On( "leave", parameter.Id, "F", str, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return str;
      case 24641:
        Log.RData?.On( "leave", parameter.Id, "F", 0x80C0, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return (ushort)0x80C0; // ACP10_CCF_USED_FUNCTIONS
      default:
        var target = GetValueByType( parameter );
        Log.RData?.On( "leave", parameter.Id, "R", target, LogMask, LogCat.Link | LogCat.Data, funcName: nameof(GetI550Value) );
        return target;
      }
    }

    /// <summary>
    /// The boxed type depends on the case taken and is not always the CLR type its name suggests;
    /// unsigned 8 and 16 bit values come back as int, unsigned 32 bit as long.
    /// </summary>
    private object GetValueByType(DrvParameter parameter)
    {
      Log.RNeop?.Neop( 
        "enter", parameter.Id, LogMask, LogCat.Link,
        funcName:                       nameof(GetValueByType)
      );

      _sign = !_sign;

      object target;
      switch ( parameter.DataType )
      {
      case (int)Soltano.Driver.Contracts.DataType.BYTE:
        // The cast to sbyte keeps the low 8 bits: a draw of 300 has low byte 44, giving 44 when
        // _sign is true and -44 otherwise.
        target = _sign ? (int)(sbyte)_random.Next() : -(int)(sbyte)_random.Next();
        break;
      case (int)Soltano.Driver.Contracts.DataType.INTEGER:
        target = _sign ? (int)(short)_random.Next() : -(int)(short)_random.Next();
        break;
      case (int)Soltano.Driver.Contracts.DataType.DOUBLEINTEGER:
        // Random.Next returns 0 up to int.MaxValue - 1, so the false branch gives 0 down to
        // -(int.MaxValue - 1).
        target = _sign ? _random.Next() : -_random.Next();
        break;
      case (int)Soltano.Driver.Contracts.DataType.INTEGER64:
        // On false only the shifted high part is negated and the low draw is still added: high 1
        // and low 5 give 4294967301 on true and -4294967291 on false.
        target = _sign ? ((long)_random.Next() << 32) + (long)_random.Next() : -((long)_random.Next() << 32) + (long)_random.Next();
        break;
      case (int)Soltano.Driver.Contracts.DataType.UNSIGNED8:
        // On true, OR with 128 sets the top bit, giving 128 to 255; on false the low byte gives 0
        // to 255.
        target = (int)(_sign ? (byte)(_random.Next() | 128) : (byte)_random.Next());
        break;
      case (int)Soltano.Driver.Contracts.DataType.UNSIGNED16:
        target = (int)(_sign ? (ushort)(_random.Next() | 32768) : (ushort)_random.Next());
        break;
      case (int)Soltano.Driver.Contracts.DataType.UNSIGNED32:
        // The conditional's type is long, so both branches box a long. True gives 2^31 up to 2^32
        // - 2; false stays below 2^31.
        target = _sign ? (long)_random.Next() + (long)int.MaxValue+1 : _random.Next();
        break;
      case (int)Soltano.Driver.Contracts.DataType.UNSIGNED64:
        // Adding long.MinValue to a non-negative value gives a negative long, which the unchecked
        // cast turns into a ulong of at least 2^63: high 0 and low 1 give 9223372036854775809 on
        // true and 1 on false.
        target = unchecked((ulong)(_sign ? ((long)_random.Next() << 32) + (long)(uint)_random.Next() + long.MinValue : ((long)_random.Next() << 32) + (long)(uint)_random.Next()));
        break;
      case (int)Soltano.Driver.Contracts.DataType.BIT:
        // Because _sign is toggled on every call, consecutive BIT reads alternate between true and
        // false.
        target = _sign;
        break;
      case (int)Soltano.Driver.Contracts.DataType.REAL32:
        // NextDouble gives values from 0 up to but not including 1, for both real types.
        target = (float)_random.NextDouble();
        break;
      case (int)Soltano.Driver.Contracts.DataType.REAL64:
        target = _random.NextDouble();
        break;
      case (int)Soltano.Driver.Contracts.DataType.OSTRING:
        // A fresh 16-byte random array on each call.
        var bytes = new byte[16];
        _random.NextBytes(bytes);
        target = bytes;
        break;
      case (int)Soltano.Driver.Contracts.DataType.VSTRING:
        // Concatenates twelve random numbers with fixed text, so the string length changes from
        // call to call.
        target = "Bstr" + _random.Next() + "langes ding" + _random.Next()+ "langes ding" + _random.Next()+ "langes ding" + _random.Next() + 
          _random.Next() + "langes ding" + _random.Next()+ "langes ding" + _random.Next()+ "langes ding" + _random.Next()+
          _random.Next() + "langes ding" + _random.Next()+ "langes ding" + _random.Next()+ "langes ding" + _random.Next();
        break;
      default:
        // An unknown data type yields this string as a normal value, not as an error code.
        target = "invalid data type";
        break;
      }
      Log.RNeop?.Neop( 
        "leave", parameter.Id, target, LogMask, LogCat.Link | LogCat.Data,
        funcName: nameof(GetValueByType)
      );

      return target;
    }
  }
}
