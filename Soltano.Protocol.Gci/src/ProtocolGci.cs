/*
 * Drives a request/response protocol over a parent link: requests are built by a GciService, sent
 * and reassembled from segmented reply frames in CommunicationHandshake, then handed back to
 * GciService for decoding. Connect first reads the segment size, which fixes the receive frame
 * size and how many indices fit in one block. It then reads the supported-services flags, which
 * decide whether multi-parameter reads and writes go as blocks or one by one. Reads and writes of
 * the client-specific index send a caller-built frame and keep its reply for the next read of that
 * index. All exchanges on one instance are serialized by a single lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.Logger.Contracts;
using Soltano.ErrorCodes;

namespace Soltano.Protocol.Gci
{
  using BYTE = System.Byte;
  using DINT = System.UInt32;

  /// <summary>
  /// Protocol layer on top of ProtocolCommon. Every device exchange it makes goes through
  /// CommunicationHandshake, while request encoding and response decoding are delegated to
  /// _gciService.
  /// </summary>
  public class ProtocolGci : ProtocolCommon
  {
    /// <summary>
    /// Holds the same SupportedServices object as SuppSvc from construction on, and
    /// SetSupportedServices keeps the two in step.
    /// </summary>
    private readonly GciService _gciService;
    /// <summary>
    /// Receive timeout used only for client-specific exchanges in HandleWriteClientGci. It is read
    /// from the RxTimeoutGCI config key and, unlike ReceiveTimeout, is not raised to any minimum.
    /// </summary>
    private readonly int _receiveTimeoutGci;
    private const int TransmitTimeoutDefault = 1000;
    /// <summary>
    /// Default for RxTimeout and also its floor: the constructor raises any smaller configured
    /// value to this.
    /// </summary>
    private const int ReceiveTimeoutDefault = 2500;
    private const int ReceiveTimeoutGciDefault = 10000;

    private const uint ErrCodeServiceNotSupp = 36874u;
    private const uint ErrCodeServiceNotPossible = 33827u;
    private const uint ErrCodeInvParameterValue = 3722514689u;
    private const uint ErrCodeServiceFailed = 3722514440u;
    private const uint ErrCodeBadLength = 102449u;
    private const uint ErrCodeInvalidMessageType = 102409u;
    private const uint ErrCodeInvalidServiceId = 102414u;
    private const uint ErrCodeInvalidMessageQualifier = 102451u;
    private const uint ErrCodeInvalidTransId = 102403u;
    /// <summary>
    /// Parameter index that ReadParameter and WriteParameter route away from the normal read and
    /// write services to the stored-reply path.
    /// </summary>
    private const int GciIndexClientSpecific = 8585;
    /// <summary>
    /// Smallest first response frame AnalyseInitialRespFrameRes accepts; shorter frames fail with
    /// ErrCodeBadLength before any header byte is read.
    /// </summary>
    private const int GciRespNonBlkHdrSize = 28;
    private const byte GciMsgTypeResp = 1;
    /// <summary>
    /// Bit that must be set in the message qualifier byte (byte 2) of a response frame.
    /// </summary>
    private const byte GciMomMask = 0x80;
    /// <summary>
    /// Bytes of each segment taken by the response header; SetSegmSize subtracts it and
    /// ReSetSegmentSize adds it back.
    /// </summary>
    private const uint RespHdrSize = 28u;
    /// <summary>
    /// Bytes one index takes in a read block, so a data slot of 100 bytes holds 100 / 8 = 12
    /// indices.
    /// </summary>
    private const uint ParReadBlkOneSetSize = 8u;
    /// <summary>
    /// Upper bound that ReSetSegmentSize puts on MaxIndicesPerBlock; SetSegmSize does not apply it.
    /// </summary>
    private const uint BlkTxMaxEntries = 10u;
    /// <summary>
    /// Code read by the ReadSuppServices fallback after conversion to an index with
    /// DriverHelper.Code2Index.
    /// </summary>
    private const ushort CodeSupportedServices = 200;
    
    /// <summary>
    /// Receive frame size passed to every ReceiveRespFrame call and the cap on the first reply
    /// buffer. The default 128 matches the defaults below: DataSlotSize 100 and MaxIndicesPerBlock
    /// 12.
    /// </summary>
    public UInt32 SegmSize { get; set; } = 128U;
    /// <summary>
    /// Payload bytes per segment after the header; passed to GenerateParWriteRqst when a single
    /// write is encoded.
    /// </summary>
    private UInt32 DataSlotSize { get; set; } = 100U;
    /// <summary>
    /// Ceiling on how many parameters one read or write block carries; the block loops take the
    /// smaller of this and the caller's maxItemsPerBlock.
    /// </summary>
    private UInt32 MaxIndicesPerBlock { get; set; } = 12U;

    /// <summary>
    /// All flags are false until Connect reads them, so before that ReadParameters and
    /// WriteParameters always go one parameter at a time.
    /// </summary>
    public SupportedServices SuppSvc { get; set; } = new SupportedServices(false, false, false, false, false, false );

    /// <summary>
    /// Reply of the last evaluated client-specific exchange, returned by ReadParameter for that
    /// index. It is null until one succeeds and is reset to null when a reply fails to evaluate.
    /// </summary>
    private DrvReadParameterResult _lastApplGciReadRes;
    /// <summary>
    /// Serializes whole transmit-then-receive exchanges so the frames of concurrent callers are not
    /// mixed within one exchange.
    /// </summary>
    private readonly object _handshakeLock = new object();
    /// <summary>
    /// Counter used only to tag the lock's request, enter and leave log entries; being a byte, it
    /// wraps to 0 after 255.
    /// </summary>
    private byte _handshakeLockCnt = 0;

    /// <summary>
    /// Reads TxTimeout, RxTimeout and RxTimeoutGCI from the configuration, with the constants above
    /// as defaults. The service object is created before these reads and already shares the initial
    /// all-false flags.
    /// </summary>
    public ProtocolGci(LinkCommon linkParent, Dictionary<string, string> configData, ISoltanoLog log, LogCat logMask)
      : base(linkParent, configData, log, logMask)
    {
      _gciService = new GciService(log, LogMask) { SuppSvc = SuppSvc };
      TransmitTimeout = (int) DriverHelper.GetConfigValue(ConfigData, "TxTimeout", TransmitTimeoutDefault, typeof (int), Log, LogMask);
      ReceiveTimeout = (int) DriverHelper.GetConfigValue(ConfigData, "RxTimeout", ReceiveTimeoutDefault, typeof (int), Log, LogMask);
      // A configured RxTimeout below 2500 is raised to 2500; for example, 1000 becomes 2500 while
      // 4000 stays.
      if ( ReceiveTimeout < ReceiveTimeoutDefault )
      {
        ReceiveTimeout = ReceiveTimeoutDefault;
      }
      _receiveTimeoutGci = (int) DriverHelper.GetConfigValue(ConfigData, "RxTimeoutGCI", ReceiveTimeoutGciDefault, typeof(int), Log, LogMask);
    }

    /// <summary>
    /// Reads the segment size before the supported services, because ReadSuppServices may itself
    /// read a parameter and every receive uses SegmSize as its frame size. A failure of either step
    /// is logged and returned at once. ReadSegmSize fails only on encoding or transport errors.
    /// </summary>
    public override DriverResult Connect(int timeout = 0)
    {
      Log.RNeop?.Neop( "enter", LinkId, LogMask );

      var res = ReadSegmSize();
      if ( res.Failed )
      {
        Log.ROn?.Abort( "GetSegmSize failed", LinkId, res.ErrorCode, LogMask );
        return res;
      }

      res = ReadSuppServices();
      if (res.Failed)
      {
        Log.ROn?.Abort( "GetSuppServices failed", LinkId, res.ErrorCode, LogMask );
        return res;
      }
      Log.RStd?.Std( "leave", LinkId, SegmSize, DataSlotSize, SuppSvc.ToString(), LogMask );
      return res;
    }

    /// <summary>
    /// Sets the link id, segment size and service flags directly, with no device exchange, and
    /// always returns a default result.
    /// </summary>
    public DriverResult Connect(string linkId, uint segmentSize, SupportedServices suppSvc)
    {
      Log.RNeop?.Neop( "enter", linkId, segmentSize, SuppSvc.ToString(), LogMask );

      LinkId = linkId;
      SetSegmSize(segmentSize);
      SetSupportedServices(suppSvc);
      Log.RStd?.Std( "leave", LinkId, segmentSize, SuppSvc.ToString(), LogMask );
      return new DriverResult();
    }


    /// <summary>
    /// Sends one request and assembles its reply under _handshakeLock. Transmit calls repeat until
    /// their reported sizes add up to the request length. Receives then repeat, each asking for one
    /// frame of up to SegmSize bytes: the first frame's header gives the total size, later frames
    /// are appended, and the loop ends once the counted bytes reach that size. Any failure returns
    /// its error at once. On success the result carries the reply buffer and the header-derived
    /// size.
    /// </summary>
    private ReceiveRespRes CommunicationHandshake(byte[] txData, int rxTimeout)
    {
      Log.RNeop?.Neop( "enter", txData, rxTimeout, LogMask, LogCat.Comm | LogCat.Data );

      // Byte 1 and byte 3 of the request are the values AnalyseInitialRespFrameRes compares with
      // bytes 1 and 3 of the first reply frame.
      byte reqSvc = txData[ 1 ];
      byte reqTid = txData[ 3 ];

      UInt32 bytesSoFarTx = 0;
      Int32 size = 0;
      byte[] received = null;
      // Taken before the lock so the Request log entry and the later Enter and Leave entries of
      // one call share the same tag.
      byte curHandhsakeLock = ++_handshakeLockCnt;
      Log.RSync?.Sync( SyncSteps.Request, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
      lock ( _handshakeLock )
      {
        Log.RSync?.Sync( SyncSteps.Enter, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
        // Each transmit call is given the whole request; the loop ends only when the summed sizes
        // reach txData.Length, and any failed call returns its error.
        do
        {
          var txRes = LinkParent.TransmitRqstFrame( txData, TransmitTimeout );
          if ( txRes.Success )
          {
            Log.RNeop?.Neop( "TX success", txRes.ErrorCode, LogMask, LogCat.Comm );
            bytesSoFarTx += txRes.Size;
          }
          else
          {
            Log.ROn?.Abort( "TX", txRes.ErrorCode, LogMask, LogCat.Comm );
            Log.RSync?.Sync( SyncSteps.Leave, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
            return new ReceiveRespRes( txRes );
          }
        }
        while ( bytesSoFarTx < txData.Length );
        Log.RNeop?.Neop( "TX done", txData.Length, LogMask, LogCat.Comm | LogCat.Data );

        // bytesSoFarRx also tells the first frame (still 0) apart from follow-up frames. The
        // continue statements jump to the while condition, so the loop ends when bytesSoFarRx
        // reaches size.
        int bytesSoFarRx = 0;
        do //repeat as long as RX succeeds
        {
          // Each receive asks for at most SegmSize bytes and waits up to rxTimeout.
          var rxRes = LinkParent.ReceiveRespFrame( SegmSize, rxTimeout );
          // When the link reports itself disconnected, the frame is dropped and the handshake
          // ends with an error.
          if ( LinkParent.Connected )
          {
            if ( rxRes.Success )
            {
              Log.RNeop?.Neop( "RX success", rxRes.ErrorCode, LogMask, LogCat.Comm );
              if ( bytesSoFarRx == 0 )
              {
                // Only the first frame is checked against the request; follow-up frames are
                // appended without any header check.
                AnalyseInitialRespFrameRes analyseInitresp = AnalyseInitialRespFrameRes( rxRes.Data, rxRes.Size, (GciSvcId)reqSvc, reqTid );
                if ( analyseInitresp.Success )
                {
                  size += analyseInitresp.Size + 8; // + 8 als "normaler parRead-RB mit (9 Bytes)" length im Header
                  // The first buffer holds at most one frame. With SegmSize 128 and a header
                  // length of 292, size is 300 and the buffer starts at 128 bytes; a header length
                  // of 20 gives size 28 and a 28-byte buffer.
                  int wrSize = size <= SegmSize ? size : (int)SegmSize;
                  received = new byte[ wrSize ];
                  try
                  {
                    // Copies wrSize bytes, not rxRes.Size, so a first frame longer than size is
                    // cut to size. A data array shorter than wrSize makes Array.Copy throw; the
                    // catch turns that into a System-class error carrying the exception's HResult.
                    Array.Copy( rxRes.Data, 0, received, bytesSoFarRx, wrSize );
                  }
                  catch( Exception e )
                  {
                    Log.ROn?.Catch( "ABORT", e.ToString(), e.HResult, LinkId, rxRes.Size, rxRes.Data.Length, received, size, bytesSoFarRx, LogMask, LogCat.Comm );
                    Log.RSync?.Sync( SyncSteps.Leave, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
                    return new ReceiveRespRes( new DriverResult( (UInt32)e.HResult, LanrovelExtErrorClass.System ) );
                  }
                  // Counts the whole frame even when fewer bytes were copied, so a first frame at
                  // least size bytes long ends the loop at once.
                  bytesSoFarRx += rxRes.Size;
                  Log.RNeop?.Neop( "initial", rxRes.Size, analyseInitresp.Size, size, bytesSoFarRx, LogMask, LogCat.Comm );
                  continue;
                }
                else
                {
                  Log.ROn?.Abort( "RX", analyseInitresp.ErrorCode, LogMask, LogCat.Comm );
                  Log.RSync?.Sync( SyncSteps.Leave, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
                  return new ReceiveRespRes( analyseInitresp );
                }
              }
              else
              {
                try
                {
                  // The buffer grows only while it is smaller than size: to the bytes needed so
                  // far or to double its length, whichever is larger, but never past size. With
                  // size 300 and 128-byte frames it goes 128, then 256 on the second frame, then
                  // 300 on the third.
                  if ( received.Length < size )
                  {
                    long needed = (long)bytesSoFarRx + rxRes.Size;
                    Array.Resize( ref received, (int)Math.Min( (long)size, Math.Max( needed, 2L * received.Length ) ) );
                  }
                  // A frame that does not fit the remaining buffer makes Array.Copy throw; the
                  // catch below returns that as a System-class error instead of throwing to the
                  // caller.
                  Array.Copy( rxRes.Data, 0, received, bytesSoFarRx, rxRes.Size );
                }
                catch( Exception e )
                {
                  Log.ROn?.Catch( "ABORT", e.ToString(), e.HResult, LinkId, rxRes.Size, rxRes.Data.Length, received, size, bytesSoFarRx, LogMask, LogCat.Comm );
                  Log.RSync?.Sync( SyncSteps.Leave, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
                  return new ReceiveRespRes( new DriverResult( (UInt32)e.HResult, LanrovelExtErrorClass.System ) );
                }
                bytesSoFarRx += rxRes.Size;
                Log.RNeop?.Neop( "followup", rxRes.Size, size, bytesSoFarRx, LogMask, LogCat.Comm );
                continue;
              }
            }
            else
            {
              // A failed receive returns its own error, and frames already collected are dropped.
              Log.ROn?.Abort( "no RX", rxRes.ErrorCode, LogMask, LogCat.Comm );
              Log.RSync?.Sync( SyncSteps.Leave, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
              return new ReceiveRespRes( rxRes );
            }
          }
          else
          {
            Log.RNeop?.Neop( "disconnected", LinkParent.Id, LogMask, LogCat.Comm );
            Log.RSync?.Sync( SyncSteps.Leave, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
            if ( !rxRes.Success )
            {
              return new ReceiveRespRes( rxRes );
            }
            // A frame that arrived successfully while the link reports itself disconnected yields
            // ErrCodeServiceFailed, because there is no receive error to pass on.
            return new ReceiveRespRes( new DriverResult( ErrCodeServiceFailed ) );
          }
        } while ( bytesSoFarRx < size ); //repeat as long as RX loop as long as the expected response size is met
        // Pads the buffer with zeros up to size when the counted bytes reached size but the buffer
        // did not, for example when the first frame was counted in full but cut to SegmSize.
        if ( ( received != null ) && ( received.Length < size ) )
        {
          Array.Resize( ref received, size );
        }
      }
      Log.RSync?.Sync( SyncSteps.Leave, "_handshakeLock", _handshakeLock.GetHashCode(), curHandhsakeLock );
      Log.RNeop?.Neop( "RX done", received, LogMask, LogCat.Comm | LogCat.Data );

      return new ReceiveRespRes( received, size );
    }

    /// <summary>
    /// Asks the device for its segment size and, if the reply decodes, applies it through
    /// SetSegmSize. Encoding and transport failures are returned. A reply that cannot be decoded is
    /// logged and leaves the current SegmSize in place.
    /// </summary>
    private DriverResult ReadSegmSize()
    {
      Log.RNeop?.Neop( "enter", LinkId, LogMask, LogCat.Init );

      var rqstDecoRes = _gciService.GenerateGetSegmSizeRqst();
      if ( rqstDecoRes.Failed )
      {
        Log.ROn?.Abort( "Rqst decode => default", LinkId, rqstDecoRes.ErrorCode, GciConstants.CSafeDefaultSegmSize, MaxIndicesPerBlock, LogMask, LogCat.Init );
        return rqstDecoRes;
      }
      // Uses the normal receive timeout and the current SegmSize, which on a fresh instance is
      // still the default 128.
      var receiveRespRes = CommunicationHandshake( rqstDecoRes.Rqst(), ReceiveTimeout );
      if ( receiveRespRes.Failed )
      {
        Log.ROn?.Abort( "Resp RX => default", LinkId, receiveRespRes.ErrorCode, GciConstants.CSafeDefaultSegmSize, MaxIndicesPerBlock, LogMask, LogCat.Init );
        return receiveRespRes;
      }

      // The decoder is given the header-derived total size rather than the buffer length.
      var getSegmSizeRespRes = _gciService.EvaluateGetSegmSizeResp( receiveRespRes.ReceivedData(), receiveRespRes.Size, LinkId );
      if ( getSegmSizeRespRes.Failed )
      {
        Log.ROn?.Error( "Resp decode => default", LinkId, getSegmSizeRespRes.ErrorCode, GciConstants.CSafeDefaultSegmSize, MaxIndicesPerBlock, LogMask, LogCat.Init );
      }
      else
      {
        SetSegmSize(getSegmSizeRespRes.SegmSize);
      }
      Log.RNeop?.Neop( "leave", LinkId, LogMask, LogCat.Init );
      return new DriverResult(); // always success, even when getting the segmentSize fails, because sometimes it does
    }

    /// <summary>
    /// Derives the two block limits from a segment size. 128 gives a data slot of 128 - 28 = 100
    /// bytes and 100 / 8 = 12 indices per block (integer division). No cap is applied, so 284 gives
    /// 256 and 32.
    /// </summary>
    private void SetSegmSize(DINT segmSize)
    {
      SegmSize = segmSize;
      DataSlotSize = SegmSize - RespHdrSize;
      MaxIndicesPerBlock = DataSlotSize / ParReadBlkOneSetSize;
      Log.RNeop?.Neop( "leave", LinkId, SegmSize, DataSlotSize, MaxIndicesPerBlock, LogMask, LogCat.Init );
    }

    /// <summary>
    /// Treats the current SegmSize as the data slot, adds the header on top, then caps the index
    /// count at BlkTxMaxEntries. From SegmSize 100 this gives DataSlotSize 100, SegmSize 128 and 12
    /// indices, capped to 10. Each further call grows SegmSize by another 28.
    /// </summary>
    public void ReSetSegmentSize()
    {
      DataSlotSize = SegmSize;
      SegmSize += RespHdrSize; // Message length SdoResponse(Lanrovel header 18 Byte + SDO Header 10 Byte) 
      MaxIndicesPerBlock = DataSlotSize / ParReadBlkOneSetSize;
      if (MaxIndicesPerBlock > BlkTxMaxEntries)
      MaxIndicesPerBlock = BlkTxMaxEntries;
      Log.RNeop?.Neop( "leave", LinkId, SegmSize, DataSlotSize, MaxIndicesPerBlock, LogMask, LogCat.Init );
    }

    /// <summary>
    /// Reads the supported-services flags. Encoding and transport failures are returned with the
    /// flags unchanged, while a successful decode replaces the flags. If the reply cannot be
    /// decoded, the parameter for CodeSupportedServices is read instead, and the flags are chosen
    /// from the start of its text together with the decode error. Every path past the handshake
    /// ends in SetSupportedServices and a default result, so Connect continues even when the flags
    /// fall back to all false.
    /// </summary>
    protected DriverResult ReadSuppServices()
    {
      Log.RNeop?.Neop( "enter", LinkId, LogMask, LogCat.Init );

      var rqstEncoRes = _gciService.GenerateGetSuppSvcRqst();
      if ( rqstEncoRes.Failed )
      {
        Log.ROn?.Abort( "Rqst encode => default", LinkId, _gciService.SuppSvc.ParReadBlkSupported,_gciService.SuppSvc.ParWriteBlkSupported ,_gciService.SuppSvc.ParReadBlkVarSupported ,_gciService.SuppSvc.ParWriteBlkVarSupported , _gciService.SuppSvc.IsIdxDevice ,_gciService.SuppSvc.Is64BitDevice ,rqstEncoRes.ErrorCode, LogMask, LogCat.Init );
        return rqstEncoRes;
      }
      var receiveRespRes = CommunicationHandshake( rqstEncoRes.Rqst(), ReceiveTimeout );
      if ( receiveRespRes.Failed )
      {
        Log.ROn?.Abort( "Resp RX => default", LinkId, _gciService.SuppSvc.ParReadBlkSupported,_gciService.SuppSvc.ParWriteBlkSupported ,_gciService.SuppSvc.ParReadBlkVarSupported ,_gciService.SuppSvc.ParWriteBlkVarSupported , _gciService.SuppSvc.IsIdxDevice ,_gciService.SuppSvc.Is64BitDevice ,receiveRespRes.ErrorCode, LogMask, LogCat.Init );
        return receiveRespRes;
      }

      // A failed decode does not fail Connect; it switches to reading the parameter below.
      var decodeRetVal = _gciService.EvaluateGetSuppSvcResp( receiveRespRes.ReceivedData(), receiveRespRes.Size, LinkId );
      if ( decodeRetVal.Failed )
      {
        Log.RNeop?.Neop( "get SuppSvc by C200", LogMask, LogCat.Init );

        // Second exchange: the parameter is read through ReadParameter, so it uses the same lock,
        // receive timeout and SegmSize as any single read.
        var rqst = new DrvParameter( LinkId, uint.MaxValue, DriverHelper.Code2Index(CodeSupportedServices), 0, 8 );
        var resp = ReadParameter( rqst );
        if ( resp.Success )
        {
          var applGciResp = resp.Value.ToString();
          // Text starting with E94 (any case) gives flags with only the first one true, but only
          // when the decode failed with ErrCodeServiceNotSupp. With any other decode error, the
          // flags already in _gciService.SuppSvc are kept.
          if ( applGciResp.StartsWith( "E94", StringComparison.OrdinalIgnoreCase ) )
          {
            if ( decodeRetVal.ErrorCode == ErrCodeServiceNotSupp )
            {
              _gciService.SuppSvc = new SupportedServices(true, false, false, false, false, false );
              Log.RStd?.Std( "94 RB by type", LogMask, LogCat.Init );
            }
          }
          else if ( applGciResp.StartsWith( "E84", StringComparison.OrdinalIgnoreCase ) )
          {
            if ( decodeRetVal.ErrorCode == ErrCodeServiceNotPossible )
            {
              _gciService.SuppSvc = new SupportedServices(true, false, false, false, false, false );
              Log.RStd?.Std( "84 RB by type", LogMask, LogCat.Init );
            }
          }
          else
          {
            _gciService.SuppSvc = new SupportedServices(false, false, false, false, false, false );
            Log.ROn?.Error( "Resp decode => default", LinkId, _gciService.SuppSvc.ParReadBlkSupported,_gciService.SuppSvc.ParWriteBlkSupported ,_gciService.SuppSvc.ParReadBlkVarSupported ,_gciService.SuppSvc.ParWriteBlkVarSupported , _gciService.SuppSvc.IsIdxDevice ,_gciService.SuppSvc.Is64BitDevice ,decodeRetVal.ErrorCode, LogMask, LogCat.Init );
          }
        }
        else
        {
          _gciService.SuppSvc = new SupportedServices(false, false, false, false, false, false );
          Log.ROn?.Error( "Resp decode => default", LinkId, _gciService.SuppSvc.ParReadBlkSupported,_gciService.SuppSvc.ParWriteBlkSupported ,_gciService.SuppSvc.ParReadBlkVarSupported ,_gciService.SuppSvc.ParWriteBlkVarSupported , _gciService.SuppSvc.IsIdxDevice ,_gciService.SuppSvc.Is64BitDevice ,decodeRetVal.ErrorCode, LogMask, LogCat.Init );
        }
      }
      else
      {
        _gciService.SuppSvc = new SupportedServices( decodeRetVal.SuppSvc );
      }

      // Makes SuppSvc and _gciService.SuppSvc the same object again, since the branches above
      // replaced only the service's reference.
      SetSupportedServices(_gciService.SuppSvc);
      Log.RNeop?.Neop( "leave", LinkId, LogMask, LogCat.Init );
      return new DriverResult();
    }

    /// <summary>
    /// Points both this class and _gciService at one SupportedServices object, so flags cleared
    /// later in ReadBlockableParameters or WriteBlockableParameters are seen by both.
    /// </summary>
    private void SetSupportedServices(SupportedServices suppSvc)
    {
      SuppSvc = suppSvc;
      _gciService.SuppSvc = suppSvc;
      Log.RNeop?.Neop( "leave", LinkId, SuppSvc.ToString(), LogMask, LogCat.Init );
    }

    /// <summary>
    /// Sends a keep-alive request and waits for a reply with the normal timeout. Only encoding and
    /// transport failures are returned, and the reply content is not evaluated.
    /// </summary>
    public DriverResult SendKeepAlive()
    {
      Log.RNeop?.Neop( "enter", LinkId, LogMask );

      var rqstDecoRes = _gciService.GenerateKeepAliveRqst();
      if ( rqstDecoRes.Failed )
      {
        Log.ROn?.Abort( "Rqst decode => default", LinkId, rqstDecoRes.ErrorCode, LogMask );
        return rqstDecoRes;
      }

      ReceiveRespRes receiveRespRes;
      try
      {
        receiveRespRes = CommunicationHandshake( rqstDecoRes.Rqst(), ReceiveTimeout );
      }
      catch(Exception e )
      {
        Log.ROn?.Catch( "abort on exception", e );
        return new DriverResult();
      }
      if ( receiveRespRes.Failed )
      {
        Log.ROn?.Abort( "Resp RX", LinkId, receiveRespRes.ErrorCode, LogMask );
        return receiveRespRes;
      }

      Log.RNeop?.Neop( "leave", LinkId, receiveRespRes.ErrorCode, LogMask );
      return new DriverResult();
    }

    #region ReadParameter

	/// <summary>
	/// Reads one parameter. For any index other than the client-specific one, it encodes a read
	/// request, runs the handshake and lets _gciService decode the value; each failing step's error
	/// is wrapped for this parameter and returned. The client-specific index never reaches the
	/// device here.
	/// </summary>
	public DrvReadParameterResult ReadParameter(DrvParameter parameter)
	{
		Log.RStd?.Std("enter", parameter.Id, LogMask, LogCat.Comm);

		if (parameter.Index != GciIndexClientSpecific)
		{
			var encodingResult = _gciService.GenerateParReadRqst(parameter);
			if (encodingResult.Failed)
			{
				Log.ROn?.Abort("Rqst encode", parameter.Id, encodingResult.ErrorCode, LogMask, LogCat.Comm);
				return new DrvReadParameterResult(parameter, encodingResult);
			}

			var receiveRespRes = CommunicationHandshake(encodingResult.Rqst(), ReceiveTimeout);
			if (receiveRespRes.Failed)
			{
				Log.ROn?.Abort("comm error", parameter.Id, receiveRespRes.ErrorCode, LogMask, LogCat.Comm);
				return new DrvReadParameterResult(parameter, receiveRespRes);
			}

			var readRes = _gciService.EvaluateParReadResp(receiveRespRes.ReceivedData(), parameter);
			if (readRes.Failed)
			{
				Log.ROn?.Abort("invalid response", parameter.Id, readRes.ErrorCode, LogMask, LogCat.Comm);
				return new DrvReadParameterResult(parameter, readRes);
			}

			Log.RStd?.Std("leave", parameter.Id, readRes.Value, LogMask, LogCat.Comm);
			return new DrvReadParameterResult(parameter, readRes.Value);
		}
		// special case client specific - value is read from local memory
		// value was previous stored by HandleWriteClientGci
		if (_lastApplGciReadRes != null)
		{
			Log.RNeop?.Neop("leave, stored ClientGci resp", parameter.Id, _lastApplGciReadRes.ErrorCode, LogMask, LogCat.Comm);
			return _lastApplGciReadRes;
		}

		// eg. HandleWriteClientGci wasn't called before
		Log.ROn?.Abort("no ApplGci resp", parameter.Id, ErrCodeInvParameterValue, LogMask, LogCat.Comm);
		return new DrvReadParameterResult(parameter, ErrCodeInvParameterValue);
	}

    /// <summary>
    /// Reads a list one request per parameter when it has exactly one entry or when neither
    /// read-block flag is set, and by blocks otherwise. maxItemsPerBlock matters only on the block
    /// path, where it can lower MaxIndicesPerBlock further. An empty list reads nothing on either
    /// path.
    /// </summary>
    public DrvReadParametersResult ReadParameters(ICollection<DrvParameter> paramList, UInt32 maxItemsPerBlock)
    {
      Log.RStd?.Std( "enter", LinkId, paramList.Count, LogMask, LogCat.Comm );
      var totalRes = new DrvReadParametersResult();

      if ( ( paramList.Count == 1 ) || ( !SuppSvc.ParReadBlkSupported && !SuppSvc.ParReadBlkVarSupported ) )
      {
        totalRes = ReadParametersSequentially( paramList, totalRes );
      }
      else
      {
        totalRes = ReadParametersByBlock( paramList, maxItemsPerBlock, totalRes );
      }
      if ( Log.DbgReleased )
      {
        foreach ( var parResp in totalRes.ReadResults )
        {
          Log.Dbg( ( parResp.Failed ? "ERROR" : "" ), parResp.Parameter.Id, parResp.Value, parResp.ErrorCode, parResp.Success, LogMask, LogCat.Comm );
        }
      }
      if ( totalRes.Failed )
      {
        Log.ROn?.Error( LinkId, paramList.Count, totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      }
      else
      {
        Log.RStd?.Std( "leave", LinkId, paramList.Count, LogMask, LogCat.Comm );
      }
      return totalRes;
    }

    /// <summary>
    /// Reads each parameter in turn and adds its result to totalRes, continuing after device-side
    /// errors. The first connection error stops the loop and returns a new result built from the
    /// whole list and that error rather than totalRes, so results collected so far are not part of
    /// the returned object.
    /// </summary>
    private DrvReadParametersResult ReadParametersSequentially(ICollection<DrvParameter> paramList, DrvReadParametersResult totalRes)
    {
      Log.RStd?.Std( "enter", LinkId, paramList.Count, LogMask, LogCat.Comm );
      foreach ( var parameter in paramList)
      {
        var drvRes = ReadParameter( parameter );
        if ( LinkParent.IsConnectionError( drvRes.ErrorCode ) )
        {
          Log.ROn?.Abort( "conn err", LinkId, drvRes.ErrorCode, LogMask, LogCat.Comm );
          return new DrvReadParametersResult( paramList, drvRes );
        }

        totalRes.Add( drvRes );
      }
      Log.RStd?.Std( "leave", LinkId, paramList.Count, totalRes.ErrorCode, LogMask, LogCat.Comm );
      return totalRes;
    }
    
    #region readBlk strategies

    /// <summary>
    /// Splits the list by data type, then reads the blockable part first and the rest one by one,
    /// so results for block-read parameters come before the others. For example, [INT, VTSTRING,
    /// DINT, DINT] without the variable-length flag sends one block of three and then reads
    /// VTSTRING alone. A connection error in the block part returns at once and skips the
    /// one-by-one part.
    /// </summary>
    private DrvReadParametersResult ReadParametersByBlock(ICollection<DrvParameter> paramList, uint maxItemsPerBlock, DrvReadParametersResult totalRes)
    {
      var sortRes = SortByParReadBlockAbility( paramList );
      var blockAccessParameterCnt = sortRes.BlockAccessParameters.Count;
      if ( blockAccessParameterCnt > 0 )
      {
        if ( blockAccessParameterCnt == 1 )
        {
          // A lone blockable parameter joins the end of the one-by-one list instead of forming a
          // block, so it is read last.
          sortRes.SingleAccessParameters.Add( sortRes.BlockAccessParameters[0] );
        }
        else
        {
          totalRes = ReadBlockableParameters( sortRes.BlockAccessParameters, maxItemsPerBlock, totalRes );
          if ( LinkParent.IsConnectionError( totalRes.ErrorCode ) )
          {
            Log.ROn?.Abort( "conn err", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
            return new DrvReadParametersResult( paramList, new DriverResult( totalRes.ErrorCode ) );
          }
        }
      }

      if ( sortRes.SingleAccessParameters.Count > 0 )
      {
        Log.RNeop?.Neop( "sequ nonblkpar", LinkId, paramList.Count, sortRes.SingleAccessParameters.Count, LogMask, LogCat.Comm );
        totalRes = ReadParametersSequentially( sortRes.SingleAccessParameters, totalRes );
      }
      Log.RNeop?.Neop( totalRes.Success ? "leave" : "ERROR", LinkId, totalRes.ReadResults.Count,totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      return totalRes;
    }

    /// <summary>
    /// Assigns each parameter by its DataType. The seven listed types always count as blockable,
    /// the three string types only when the variable-length read-block flag is set, and every other
    /// type goes to the single-access list. Input order is kept within each list.
    /// </summary>
    private ParReadBlockSortRes SortByParReadBlockAbility(IEnumerable<DrvParameter> parameters)
    {
      var parReadBlockSortRes = new ParReadBlockSortRes();
      foreach ( var param in parameters )
      {
        switch ( (VTTypes)param.DataType )
        {
          case VTTypes.BOOL:
          case VTTypes.SINT:
          case VTTypes.USINT:
          case VTTypes.VISSTRING:
          case VTTypes.INT:
          case VTTypes.DINT:
          case VTTypes.UDINT:
          {
            parReadBlockSortRes.BlockAccessParameters.Add( param );
            break;
          }
          case VTTypes.VTSTRING:
          case VTTypes.MSTRING:
          case VTTypes.CSTRING:
          {
            if ( SuppSvc.ParReadBlkVarSupported )
            {
              parReadBlockSortRes.BlockAccessParameters.Add( param );
            }
            else
            {
              parReadBlockSortRes.SingleAccessParameters.Add( param );
            }
            break;
          }
          default:
          {
            parReadBlockSortRes.SingleAccessParameters.Add( param );
            break;
          }
        }
      }
      return parReadBlockSortRes;
    }

    /// <summary>
    /// Uses the fixed block service when its flag is set, otherwise the variable one. If the result
    /// carries ErrCodeServiceNotSupp, the matching flag is cleared on the shared SuppSvc and this
    /// list is read again one by one. Otherwise a connection error returns a result built from the
    /// list, and any other outcome is added to totalRes.
    /// </summary>
    private DrvReadParametersResult ReadBlockableParameters(ICollection<DrvParameter> paramList, uint maxItemsPerBlock, DrvReadParametersResult totalRes)
    {
      DrvReadParametersResult res;
      if ( SuppSvc.ParReadBlkSupported )
      {
        res = ReadByParReadBlock( paramList, maxItemsPerBlock );
        // Until the flags are read or set again, later lists skip this block service.
        if ( res.ErrorCode == ErrCodeServiceNotSupp )
        {
          SuppSvc.ParReadBlkSupported = false;
          Log.ROn?.Error( "ParRdBlk disabled", LinkId, SuppSvc.ToString(), LogMask );
        }
      }
      else
      {
        res = ReadByParReadBlockVar( paramList );
        if ( res.ErrorCode == ErrCodeServiceNotSupp )
        {
          SuppSvc.ParReadBlkVarSupported = false;
          Log.ROn?.Error( "ParRdBlkVar disabled", LinkId, SuppSvc.ToString(), LogMask );
        }
      }

      // ErrCodeServiceNotSupp is the only error that triggers the one-by-one retry; every other
      // result, failed or not, is kept as the block result.
      if ( res.ErrorCode != ErrCodeServiceNotSupp )
      {
        if ( LinkParent.IsConnectionError( res.ErrorCode ) )
        {
          totalRes.ErrorCode = res.ErrorCode;
          Log.ROn?.Abort( "conn err", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
          return new DrvReadParametersResult( paramList, totalRes );
        }

        totalRes.Add( res );
      }
      else
      {
        // The retry reads the whole list passed in, and the block result that carried the
        // rejection is not added.
        Log.RNeop?.Neop( "sequ repeat on blk reset", LinkId, paramList.Count, LogMask, LogCat.Comm );
        totalRes = ReadParametersSequentially( paramList, totalRes );
        if ( LinkParent.IsConnectionError( totalRes.ErrorCode ) )
        {
          Log.ROn?.Abort( "conn err", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
          return new DrvReadParametersResult( paramList, totalRes );
        }
      }

      if ( totalRes.Success )
      {
        Log.RNeop?.Neop( "leave", LinkId, totalRes.ReadResults.Count,totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      }
      else
      {
        Log.ROn?.Error( LinkId, totalRes.ReadResults.Count,totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      }
      return totalRes;
    }

    /// <summary>
    /// Cuts the list into blocks of min(MaxIndicesPerBlock, maxItemsPerBlock) parameters, one
    /// exchange each. A leftover of one is read with a single request, and a leftover of two or
    /// more as a final smaller block. With 25 parameters, MaxIndicesPerBlock 12 and
    /// maxItemsPerBlock 20, blocks of 12 and 12 are sent and the 25th is read alone. The first
    /// block after which the running result reports failure stops the loop. If maxItemsPerBlock is
    /// 0, the count never matches, so the whole list goes as one block at the end.
    /// </summary>
    private DrvReadParametersResult ReadByParReadBlock(ICollection<DrvParameter> paramList, UInt32 maxItemsPerBlock)
    {
      Log.RStd?.Std( "enter", LinkId, paramList.Count, MaxIndicesPerBlock, maxItemsPerBlock, LogMask, LogCat.Comm );

      var parListSegment = new List<DrvParameter>();
      var totalRes = new DrvReadParametersResult();
      var maxSegmParamCnt = Math.Min( MaxIndicesPerBlock, maxItemsPerBlock );
      foreach ( var parameter in paramList )
      {
        parListSegment.Add( parameter );
        if ( parListSegment.Count == maxSegmParamCnt )
        {
          totalRes = HandleBlockSegmentRead( parListSegment, totalRes );
          if ( totalRes.Failed )
          {
            Log.ROn?.Abort( totalRes.ErrorCode, LogMask, LogCat.Comm );
            return totalRes;
          }

          // Cleared only after a block that left the running result successful, so the next block
          // starts empty.
          parListSegment.Clear();
        }
      }
      var cnt = parListSegment.Count;
      if ( cnt > 0 )
      {
        if ( cnt == 1 )
        {
          totalRes = HandleBlockSingleRead( parListSegment[0], totalRes );
        }
        else
        {
          totalRes = HandleBlockSegmentRead( parListSegment, totalRes );
        }
      }
      if ( totalRes.Success )
      {
        Log.RStd?.Std( "leave", LinkId, totalRes.ReadResults.Count,totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      }
      else
      {
        Log.ROn?.Error( LinkId, totalRes.ReadResults.Count,totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      }
      return totalRes;
    }

    /// <summary>
    /// Reads one block and adds its result to totalRes, device-side failures included. A connection
    /// error is only set as the overall error, without per-parameter entries.
    /// </summary>
    private DrvReadParametersResult HandleBlockSegmentRead(ICollection<DrvParameter> parametersInSegment, DrvReadParametersResult totalRes)
    {
      Log.RNeop?.Neop( "enter", LinkId, parametersInSegment.Count, totalRes.Success, LogMask, LogCat.Comm );
      var drvRes = HandleParReadBlock( parametersInSegment );
      if ( drvRes.Failed && LinkParent.IsConnectionError( drvRes.ErrorCode ) )
      {
        Log.ROn?.Abort( parametersInSegment.Count, drvRes.ErrorCode, LogMask, LogCat.Comm );
        totalRes.SetDrvRes( drvRes );
        return totalRes;
      }

      totalRes.Add( drvRes );
      if ( totalRes.Success )
      {
        Log.RNeop?.Neop( "leave", LinkId, totalRes.ReadResults.Count, totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      }
      else
      {
        Log.ROn?.Error( LinkId, totalRes.ReadResults.Count,totalRes.ErrorCode, totalRes.Success, LogMask, LogCat.Comm );
      }
      return totalRes;
    }

    /// <summary>
    /// Sends one block read and returns a fresh result rather than adding to the caller's. An
    /// encoding failure returns only the overall error, and a transport failure also gives every
    /// parameter an entry with that error. Otherwise _gciService decodes the reply against the
    /// parameter list.
    /// </summary>
    private DrvReadParametersResult HandleParReadBlock(ICollection<DrvParameter> paramList)
    {
      Log.RNeop?.Neop( "enter", LinkId, paramList.Count, LogMask, LogCat.Comm );
      var totalRes = new DrvReadParametersResult();


      var encodingResult = _gciService.GenerateParReadBlockRqst( paramList );
      if ( encodingResult.Failed )
      {
        totalRes.SetDrvRes( encodingResult );
        Log.ROn?.Abort( "Rqst encode", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
        return totalRes;
      }
      var receiveRespRes = CommunicationHandshake( encodingResult.Rqst(), ReceiveTimeout );
      if ( receiveRespRes.Failed )
      {
        totalRes.SetDrvRes( receiveRespRes );
        foreach ( var param in paramList )
        {
          var parRes = new DrvReadParameterResult( param, receiveRespRes );
          totalRes.ReadResults.Add( parRes );
          Log.RNeop?.Neop( parRes.Parameter.Id, parRes.ErrorCode, parRes.Success, LogMask, LogCat.Comm );
        }
        Log.ROn?.Abort( "comm error", LinkId, receiveRespRes.ErrorCode, receiveRespRes.Success, LogMask, LogCat.Comm );
        return totalRes;
      }

      var decodingResult = _gciService.EvaluateParReadBlockResp( receiveRespRes.ReceivedData(), paramList );
      if ( Log.DbgReleased )
      {
        foreach ( var parResp in decodingResult.ReadResults )
        {
          Log.Dbg( ( decodingResult.Failed ? "ERROR" : "" ), parResp.Parameter.Id, parResp.ErrorCode, parResp.Success, LogMask, LogCat.Comm );
        }
      }
      if ( decodingResult.Success )
      {
        Log.RNeop?.Neop( "leave", LinkId, decodingResult.ReadResults.Count, decodingResult.ErrorCode, decodingResult.Success, LogMask, LogCat.Comm );
      }
      else
      {
        Log.ROn?.Error( LinkId, decodingResult.ReadResults.Count, decodingResult.ErrorCode, decodingResult.Success, LogMask, LogCat.Comm );
      }
      return decodingResult;
    }

    /// <summary>
    /// Reads the leftover parameter with ReadParameter and always adds its result; a connection
    /// error is also set as the overall error of totalRes.
    /// </summary>
    private DrvReadParametersResult HandleBlockSingleRead(DrvParameter parameter, DrvReadParametersResult totalRes)
    {
      var drvRes = ReadParameter( parameter );
      totalRes.Add( drvRes );
      if ( drvRes.Failed )
      {
        if ( LinkParent.IsConnectionError( drvRes.ErrorCode ) )
        {
          Log.ROn?.Abort( drvRes.ErrorCode, LogMask, LogCat.Comm );
          totalRes.SetDrvRes( drvRes );
          return totalRes;
        }

        Log.ROn?.Error( parameter, drvRes.ErrorCode, LogMask, LogCat.Comm );
      }
      return totalRes;
    }

    private DrvReadParametersResult ReadByParReadBlockVar(IEnumerable<DrvParameter> parameters)
    {
      Log.ROn?.Abort( "not impl", LinkId, ErrCodeServiceFailed, LogMask, LogCat.Comm );
      return new DrvReadParametersResult( parameters, ErrCodeServiceFailed );
    }

    /// <summary>
    /// Checks the first reply frame in a fixed order and returns the first failure with error class
    /// Plugin3. The frame must have at least 28 bytes, byte 0 must be the response type 1, byte 1
    /// must equal the requested service id, byte 2 must have its top bit set, and byte 3 must equal
    /// the transaction id, which is not checked when tid is -1. On success it returns the 32-bit
    /// length in bytes 4 to 7, read in the host's byte order.
    /// </summary>
    private AnalyseInitialRespFrameRes AnalyseInitialRespFrameRes(BYTE[] data, Int32 size, GciSvcId svcId, Int16 tid)
    {
      if ( size < GciRespNonBlkHdrSize )
      {
        Log.ROn?.Abort( "resp size", GciRespNonBlkHdrSize, size, ErrCodeBadLength, LogMask, LogCat.Comm );
        return new AnalyseInitialRespFrameRes( ErrCodeBadLength, LanrovelExtErrorClass.Plugin3 );
      }
         
      if ( data[0] != GciMsgTypeResp )
      {
        Log.ROn?.Abort( "GMT", GciMsgTypeResp, data[0], ErrCodeInvalidMessageType, LogMask, LogCat.Comm );
        return new AnalyseInitialRespFrameRes( ErrCodeInvalidMessageType, LanrovelExtErrorClass.Plugin3 );
      }
      
      if ( (byte)svcId != data[1] )
      {
        Log.ROn?.Abort( "GSV", (byte)svcId, data[1], ErrCodeInvalidServiceId, LogMask, LogCat.Comm );
        return new AnalyseInitialRespFrameRes( ErrCodeInvalidServiceId, LanrovelExtErrorClass.Plugin3 );
      }

      if ( ( data[2] & GciMomMask ) == 0 )
      {
        Log.ROn?.Abort( "GMQ", (byte)svcId, data[1], ErrCodeInvalidMessageQualifier, LogMask, LogCat.Comm );
        return new AnalyseInitialRespFrameRes( ErrCodeInvalidMessageQualifier, LanrovelExtErrorClass.Plugin3 );
      }

      if ( ( tid != -1 ) && ( tid != data[3] ) )
      {
        Log.ROn?.Abort( "TID", (byte)svcId, data[1], ErrCodeInvalidTransId, LogMask, LogCat.Comm );
        return new AnalyseInitialRespFrameRes( ErrCodeInvalidTransId, LanrovelExtErrorClass.Plugin3 );
      }
      var respLength = BitConverter.ToInt32( data, 4 );
      // Rejects a negative length, or one so large that adding 8 in CommunicationHandshake would
      // exceed int.MaxValue; int.MaxValue - 8 still passes and gives exactly int.MaxValue.
      if ( ( respLength < 0 ) || ( respLength > int.MaxValue - 8 ) )
      {
        Log.ROn?.Abort( "resp length", respLength, ErrCodeBadLength, LogMask, LogCat.Comm );
        return new AnalyseInitialRespFrameRes( ErrCodeBadLength, LanrovelExtErrorClass.Plugin3 );
      }
      var retVal = new AnalyseInitialRespFrameRes( respLength );
      Log.RNeop?.Neop( "leave", retVal.Size, retVal.ErrorCode, LogMask, LogCat.Comm );
      return retVal;
    }

    private static DrvReadParametersResult ReadParametersSetErrorResultToAllParameters(IEnumerable<DrvParameter> parameters, DriverResult drvRes)
    {
      var totalRes = new DrvReadParametersResult();
      totalRes.SetDrvRes( drvRes );
      foreach ( var param in parameters )
      {
        totalRes.Add( new DrvReadParameterResult( param, drvRes ) );
      }
      return totalRes;
    }

    #endregion ReadParameters

    #endregion ReadParameter
    #region WriteParameter

    /// <summary>
    /// Writes one value. For the client-specific index, the value must be a byte array, since the
    /// cast throws otherwise. That array is sent unchanged as the whole request frame, and its
    /// reply is kept for the next ReadParameter of that index. Any other index is encoded and
    /// written through HandleWriteParameter.
    /// </summary>
    public DrvWriteParameterResult WriteParameter(DrvWriteParameterRequest valuePerParameter)
    {
      var parameter = valuePerParameter.Parameter;
      var value = valuePerParameter.Value;
      Log.RStd?.Std( "enter", parameter.Id, value, LogMask, LogCat.Comm | LogCat.Data );
      var writeRes = (parameter.Index != GciIndexClientSpecific )
        ? HandleWriteParameter( valuePerParameter )
        : HandleWriteClientGci( parameter, (byte[])value);

      if ( writeRes.Success )
      {
        if ( parameter.Index != GciIndexClientSpecific )
        {
          Log.RStd?.Std( "leave", parameter.Id, writeRes.ErrorCode, LogMask, LogCat.Comm | LogCat.Data );
        }
        else
        {
          Log.RNeop?.Neop( "leave", parameter.Id, value, writeRes.ErrorCode, LogMask, LogCat.Comm | LogCat.Data );
        }
      }
      else
      {
        Log.RNeop?.Neop( "ABORT:", parameter.Id, writeRes.ErrorCode, LogMask, LogCat.Comm );
      }
      return writeRes;
    }

    /// <summary>
    /// Encodes the write with DataSlotSize passed to the encoder, sends it with the normal receive
    /// timeout and lets _gciService evaluate the reply. Encoding and transport errors are wrapped
    /// for this parameter.
    /// </summary>
    public DrvWriteParameterResult HandleWriteParameter(DrvWriteParameterRequest valuePerParameter)
    {
      var parameter = valuePerParameter.Parameter;
      var value = valuePerParameter.Value;
      Log.RNeop?.Neop( "enter", parameter.Id, value, LogMask, LogCat.Comm | LogCat.Data );
      var encodingResult = _gciService.GenerateParWriteRqst( valuePerParameter, (int)DataSlotSize );
      if ( encodingResult.Failed )
      {
        Log.ROn?.Abort( "Rqst encode", parameter.Id, value, encodingResult.ErrorCode, LogMask, LogCat.Comm | LogCat.Data );
        return new DrvWriteParameterResult( parameter, encodingResult );
      }

      var receiveRespRes = CommunicationHandshake( encodingResult.Rqst(), ReceiveTimeout );
      if ( receiveRespRes.Failed )
      {
        Log.ROn?.Abort( "comm error", parameter.Id, receiveRespRes.ErrorCode, LogMask, LogCat.Comm );
        return new DrvWriteParameterResult( parameter, receiveRespRes );
      }

      var writeRes = _gciService.EvaluateParWriteResp( receiveRespRes.ReceivedData(), parameter );
      if ( writeRes.Success )
      {
        Log.RNeop?.Neop( "leave", parameter.Id, value, writeRes.ErrorCode, LogMask, LogCat.Comm | LogCat.Data );
      }
      else
      {
        Log.RNeop?.Neop( "ABORT: invalid response", parameter.Id, writeRes.ErrorCode, LogMask, LogCat.Comm );
      }
      return writeRes;
    }
    
    /// <summary>
    /// Sends the caller's frame as it is, with the RxTimeoutGCI receive timeout, and evaluates the
    /// reply as a write response. The handshake compares bytes 1 and 3 of this frame with the
    /// reply, so they must match. A reply that fails evaluation clears _lastApplGciReadRes, while a
    /// transport failure leaves any earlier stored reply in place.
    /// </summary>
    private DrvWriteParameterResult HandleWriteClientGci(DrvParameter parameter, BYTE[] rqst)
    {
      Log.RStd?.Std( "enter", parameter.Id, rqst, LogMask, LogCat.Comm | LogCat.Data );
      var receiveRespRes = CommunicationHandshake( rqst, _receiveTimeoutGci );
      if ( receiveRespRes.Failed )
      {
        Log.ROn?.Abort( "comm error", parameter.Id, receiveRespRes.ErrorCode, LogMask, LogCat.Comm );
        return new DrvWriteParameterResult( parameter, receiveRespRes );
      }

      var writeRes = _gciService.EvaluateParWriteResp( receiveRespRes.ReceivedData(), parameter );
      if ( writeRes.Failed )
      {
        _lastApplGciReadRes = null;
        Log.RNeop?.Neop( "ABORT: invalid response", parameter.Id, writeRes.ErrorCode, LogMask, LogCat.Comm );
        return writeRes;
      }

      // Built from the raw reply bytes, so a later read of the client-specific index returns this
      // reply without another exchange.
      _lastApplGciReadRes = new DrvReadParameterResult( parameter, receiveRespRes, receiveRespRes.ReceivedData() );

      if ( _lastApplGciReadRes.Success )
      {
        Log.RStd?.Std( "leave, resp stored", parameter.Id, rqst, _lastApplGciReadRes.Value, writeRes.ErrorCode, LogMask, LogCat.Comm | LogCat.Data );
      }
      else
      {
        Log.ROn?.Abort( "abort", parameter.Id, _lastApplGciReadRes.ErrorCode, LogMask, LogCat.Comm );
      }
      return new DrvWriteParameterResult( parameter, _lastApplGciReadRes );
    }

    /// <summary>
    /// Mirrors ReadParameters for writes: one entry, or neither write-block flag set, means one
    /// request per value; otherwise WriteParametersByBlock is used.
    /// </summary>
    public DrvWriteParametersResult WriteParameters(ICollection<DrvWriteParameterRequest> valuesPerParameters, uint maxItemsPerBlock)
    {
      Log.RStd?.Std( "enter", LinkId, valuesPerParameters.Count, LogMask, LogCat.Comm );
      var totalRes = new DrvWriteParametersResult();
      if ( ( valuesPerParameters.Count == 1 ) || ( !SuppSvc.ParWriteBlkSupported && !SuppSvc.ParWriteBlkVarSupported ) )
      {
        totalRes = WriteParametersSequentially( valuesPerParameters, totalRes );
      }
      else
      {
        totalRes = WriteParametersByBlock( valuesPerParameters, maxItemsPerBlock, totalRes );
      }
      if ( Log.DbgReleased )
      {
        foreach ( var parResp in totalRes.WriteResults )
        {
          Log.Dbg( "res", parResp.Parameter.Id, parResp.ErrorCode, LogMask, LogCat.Comm );
        }
      }
      if ( totalRes.Failed )
      {
        Log.ROn?.Abort( valuesPerParameters.Count, totalRes.ErrorCode, LogMask, LogCat.Comm );
      }
      else
      {
        Log.RStd?.Std( "leave", LinkId, valuesPerParameters.Count, totalRes.NoErrCnt, LogMask, LogCat.Comm );
      }
      return totalRes;
    }

    /// <summary>
    /// Writes each value through WriteParameter, so client-specific entries still take their own
    /// path. The first connection error returns a new result built only from that write result;
    /// results gathered in totalRes are not part of it.
    /// </summary>
    private DrvWriteParametersResult WriteParametersSequentially(ICollection<DrvWriteParameterRequest> valuesPerParameters, DrvWriteParametersResult totalRes)
    {
      Log.RStd?.Std( "enter", LinkId, valuesPerParameters.Count, LogMask, LogCat.Comm );
      foreach ( var valuePerParameter in valuesPerParameters )
      {
        var writeRes = WriteParameter( valuePerParameter );
        if ( LinkParent.IsConnectionError( writeRes.ErrorCode ) )
        {
          Log.ROn?.Abort( "conn err", LinkId, writeRes.ErrorCode, LogMask, LogCat.Comm );
          return new DrvWriteParametersResult( writeRes );
        }

        totalRes.Add( writeRes );
      }
      Log.RStd?.Std( "leave", LinkId, valuesPerParameters.Count, totalRes.ErrorCode, LogMask, LogCat.Comm );
      return totalRes;
    }

    #region writeBlk strategies

    /// <summary>
    /// Same split as ReadParametersByBlock: blockable values are written first, a lone blockable
    /// value joins the end of the one-by-one list, and a connection error in the block part skips
    /// the rest.
    /// </summary>
    private DrvWriteParametersResult WriteParametersByBlock(IEnumerable<DrvWriteParameterRequest> valuesPerParameters, uint maxItemsPerBlock, DrvWriteParametersResult totalRes)
    {
      var sortRes = SortByParWriteBlockAbility( valuesPerParameters );
      var blockAccessParameterCnt = sortRes.BlockAccessParameters.Count;
      if ( blockAccessParameterCnt > 0 )
      {
        if ( blockAccessParameterCnt == 1 )
        {
          sortRes.SingleAccessParameters.Add( sortRes.BlockAccessParameters[0] );
        }
        else
        {
          totalRes = WriteBlockableParameters( sortRes.BlockAccessParameters, maxItemsPerBlock, totalRes );
          if ( LinkParent.IsConnectionError( totalRes.ErrorCode ) )
          {
            Log.ROn?.Abort( "conn err", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
            return new DrvWriteParametersResult( totalRes );
          }
        }
      }

      if ( sortRes.SingleAccessParameters.Count > 0 )
      {
        Log.RNeop?.Neop( "sequ nonblkpar", LinkId, sortRes.SingleAccessParameters.Count, LogMask, LogCat.Comm );
        totalRes = WriteParametersSequentially( sortRes.SingleAccessParameters, totalRes );
      }
      return totalRes;
    }

    /// <summary>
    /// Uses the same type groups as SortByParReadBlockAbility, but the string types depend on the
    /// variable-length write-block flag.
    /// </summary>
    private ParWriteBlockSortRes SortByParWriteBlockAbility(IEnumerable<DrvWriteParameterRequest> valuesPerParameters)
    {
      var parWriteBlockSortRes = new ParWriteBlockSortRes();
      foreach ( var valuePerParameter in valuesPerParameters )
      {
        switch ( (VTTypes)valuePerParameter.Parameter.DataType )
        {
          case VTTypes.BOOL:
          case VTTypes.SINT:
          case VTTypes.USINT:
          case VTTypes.VISSTRING:
          case VTTypes.INT:
          case VTTypes.DINT:
          case VTTypes.UDINT:
          {
            parWriteBlockSortRes.BlockAccessParameters.Add( valuePerParameter );
            break;
          }
          case VTTypes.VTSTRING:
          case VTTypes.MSTRING:
          case VTTypes.CSTRING:
          {
            if ( SuppSvc.ParWriteBlkVarSupported )
            {
              parWriteBlockSortRes.BlockAccessParameters.Add( valuePerParameter );
            }
            else
            {
              parWriteBlockSortRes.SingleAccessParameters.Add( valuePerParameter );
            }
            break;
          }
          default:
          {
            parWriteBlockSortRes.SingleAccessParameters.Add( valuePerParameter );
            break;
          }
        }
      }
      return parWriteBlockSortRes;
    }

    /// <summary>
    /// Same fallback as ReadBlockableParameters. ErrCodeServiceNotSupp clears the write flag in use
    /// on the shared SuppSvc and rewrites this list one by one. A connection error returns a result
    /// built from totalRes, and anything else is added to totalRes.
    /// </summary>
    private DrvWriteParametersResult WriteBlockableParameters(IList<DrvWriteParameterRequest> valuesPerParameters, uint maxItemsPerBlock, DrvWriteParametersResult totalRes)
    {
      DrvWriteParametersResult res;
      if ( SuppSvc.ParWriteBlkSupported )
      {
        res = WriteByParWriteBlock( valuesPerParameters, maxItemsPerBlock );
        if ( res.ErrorCode == ErrCodeServiceNotSupp )
        {
          SuppSvc.ParWriteBlkSupported = false;
          Log.ROn?.Error( "ParWrBlk disabled", LinkId, SuppSvc.ToString(), LogMask );
        }
      }
      else
      {
        res = WriteByParWriteBlockVar( valuesPerParameters );
        if ( res.ErrorCode == ErrCodeServiceNotSupp )
        {
          SuppSvc.ParWriteBlkVarSupported = false;
          Log.ROn?.Error( "ParWrBlkVar disabled", LinkId, SuppSvc.ToString(), LogMask );
        }
      }

      if ( res.ErrorCode != ErrCodeServiceNotSupp )
      {
        if ( LinkParent.IsConnectionError( res.ErrorCode ) )
        {
          totalRes.ErrorCode = res.ErrorCode;
          Log.ROn?.Abort( "conn err", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
          return new DrvWriteParametersResult( totalRes );
        }

        totalRes.Add( res );
      }
      else
      {
        Log.RNeop?.Neop( "sequ repeat on blk reset", LinkId, valuesPerParameters.Count, LogMask, LogCat.Comm );

        totalRes = WriteParametersSequentially( valuesPerParameters, totalRes );
        if ( LinkParent.IsConnectionError( totalRes.ErrorCode ) )
        {
          Log.ROn?.Abort( "conn err", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
          return new DrvWriteParametersResult( totalRes );
        }
      }

      return totalRes;
    }

    /// <summary>
    /// Cuts the values into blocks of min(MaxIndicesPerBlock, maxItemsPerBlock), as
    /// ReadByParReadBlock does. With 5 values and a limit of 2, it sends blocks of 2 and 2 and
    /// writes the fifth alone. Writing stops after the first block that leaves the running result
    /// failed.
    /// </summary>
    private DrvWriteParametersResult WriteByParWriteBlock(IList<DrvWriteParameterRequest> valuesPerParameters, uint maxItemsPerBlock)
    {
      Log.RStd?.Std( "enter", LinkId, valuesPerParameters.Count, LogMask, LogCat.Comm );

      var parListSegment = new List<DrvWriteParameterRequest>();
      var totalRes = new DrvWriteParametersResult();
      var maxSegmParamCnt = Math.Min( MaxIndicesPerBlock, maxItemsPerBlock );
      foreach ( var valuePerParameter in valuesPerParameters )
      {
        Log.RDbg?.Dbg( "parameter", valuePerParameter.Parameter.Id, valuePerParameter.Value, LogMask, LogCat.Comm );
        parListSegment.Add( valuePerParameter );
        // With maxSegmParamCnt 0 this never matches, so every value ends up in the final block.
        if ( parListSegment.Count == maxSegmParamCnt )
        {
          totalRes = HandleBlockSegmentWrite( parListSegment, totalRes );
          if ( totalRes.Failed)
          {
            Log.ROn?.Abort( totalRes.ErrorCode, LogMask, LogCat.Comm );
            return totalRes;
          }

          parListSegment.Clear();
        }
      }
      var cnt = parListSegment.Count;
      if ( cnt > 0 )
      {
        if ( cnt == 1 )
        {
          totalRes = HandleBlockSingleWrite( parListSegment[0], totalRes );
        }
        else
        {
          totalRes = HandleBlockSegmentWrite( parListSegment, totalRes );
        }
      }
      if ( totalRes.Failed )
      {
        Log.ROn?.Abort( totalRes.ErrorCode, LogMask, LogCat.Comm );
        return totalRes;
      }
      else
      {
        Log.RStd?.Std( "leave", LinkId, valuesPerParameters.Count,totalRes.NoErrCnt, totalRes.ErrorCode, LogMask, LogCat.Comm );
        return totalRes;
      }
    }

    /// <summary>
    /// Writes one block and adds its result to totalRes, including device-side failures, which are
    /// only logged. NoErrCnt is summed separately here, while HandleBlockSingleWrite only calls
    /// Add. A connection error sets the overall error and skips adding.
    /// </summary>
    private DrvWriteParametersResult HandleBlockSegmentWrite(ICollection<DrvWriteParameterRequest> valuesPerParameters, DrvWriteParametersResult totalRes)
    {
      var blkParResp = HandleParWrBlk( valuesPerParameters );
      if ( blkParResp.Failed )
      {
        if ( LinkParent.IsConnectionError( blkParResp.ErrorCode ) )
        {
          Log.ROn?.Abort( valuesPerParameters.Count, blkParResp.ErrorCode, LogMask, LogCat.Comm );
          totalRes.SetDrvRes( blkParResp );
          return totalRes;
        }

        Log.ROn?.Error( valuesPerParameters.Count, blkParResp.ErrorCode, LogMask, LogCat.Comm );
      }
      totalRes.Add( blkParResp );
      totalRes.NoErrCnt += blkParResp.NoErrCnt;
      Log.RNeop?.Neop( "leave", LinkId, valuesPerParameters.Count, totalRes.NoErrCnt, totalRes.ErrorCode, LogMask, LogCat.Comm );
      return totalRes;
    }

    /// <summary>
    /// Writes the leftover value through WriteParameter. A connection error is set as the overall
    /// error and its result is not added; other failures are logged and added.
    /// </summary>
    private DrvWriteParametersResult HandleBlockSingleWrite(DrvWriteParameterRequest valuePerParameter, DrvWriteParametersResult totalRes)
    {
      var writeRes = WriteParameter( valuePerParameter );
      if ( writeRes.Failed )
      {
        if ( LinkParent.IsConnectionError( writeRes.ErrorCode ) )
        {
          Log.ROn?.Abort( writeRes.ErrorCode, LogMask, LogCat.Comm );
          totalRes.SetDrvRes( writeRes );
          return totalRes;
        }

        Log.ROn?.Error( writeRes.ErrorCode, LogMask, LogCat.Comm );
      }
      totalRes.Add( writeRes );
      Log.RNeop?.Neop( "leave", valuePerParameter.Parameter.Id, totalRes.NoErrCnt, totalRes.ErrorCode, LogMask, LogCat.Comm );
      return totalRes;
    }

    /// <summary>
    /// Sends one block write and returns a fresh result. A transport failure gives every value an
    /// entry with that error. Otherwise _gciService evaluates the reply against the value list and
    /// is also passed this protocol instance.
    /// </summary>
    private DrvWriteParametersResult HandleParWrBlk(ICollection<DrvWriteParameterRequest> valuesPerParameters)
    {
      Log.RNeop?.Neop( "enter", LinkId, valuesPerParameters.Count, LogMask, LogCat.Comm );
      var totalRes = new DrvWriteParametersResult();


      var rqstEncoRes = _gciService.GenerateParWriteBlockRqst( valuesPerParameters );
      // Nothing of the block is sent, so every value gets the encoder's error.
      if ( rqstEncoRes.Failed )
      {
        totalRes = new DrvWriteParametersResult( valuesPerParameters, rqstEncoRes.ErrorCode, rqstEncoRes.ErrorClass );
        Log.ROn?.Abort( "Rqst encode", LinkId, totalRes.ErrorCode, LogMask, LogCat.Comm );
        return totalRes;
      }
      var receiveRespRes = CommunicationHandshake( rqstEncoRes.Rqst(), ReceiveTimeout );
      if ( receiveRespRes.Failed )
      {
        totalRes.SetDrvRes( receiveRespRes );
        foreach ( var valuePerParameter in valuesPerParameters )
        {
          totalRes.WriteResults.Add( new DrvWriteParameterResult( valuePerParameter.Parameter, receiveRespRes ) );
        }
        Log.ROn?.Abort( "comm error", LinkId, receiveRespRes.ErrorCode, LogMask, LogCat.Comm );
        return totalRes;
      }

      var decodeRetVal = _gciService.EvaluateParWriteBlockResp( receiveRespRes.ReceivedData(), valuesPerParameters, this );
      if ( decodeRetVal.Failed )
      {
        Log.ROn?.Abort( "invalid response", LinkId, decodeRetVal.ErrorCode, LogMask, LogCat.Comm );
      }
      else
      {
        Log.RNeop?.Neop( "leave", LinkId, valuesPerParameters.Count, decodeRetVal.NoErrCnt, decodeRetVal.ErrorCode, LogMask, LogCat.Comm );
      }
      return decodeRetVal;
    }

    private DrvWriteParametersResult WriteByParWriteBlockVar(ICollection<DrvWriteParameterRequest> valuesPerParameters)
    {
      Log.ROn?.Abort( "not impl", LinkId, ErrCodeServiceFailed, LogMask, LogCat.Comm );
      return new DrvWriteParametersResult( valuesPerParameters, ErrCodeServiceFailed );
    }

    #endregion WriteParameters

    #endregion WriteParameter
  }
}
