/*
 * Implements a TCP client transport for the driver layer. It opens a socket to one fixed address
 * and port and sends and receives raw frames over that socket's network stream. Connect must run
 * before any frame call, because TransmitFrame and ReceiveFrame use the stream it creates. When
 * the stream is no longer readable or writable, both frame calls reconnect through Disconnect
 * followed by Connect. Each send or receive runs as a background task raced against a Task.Delay,
 * and -1 is the internal timeout result. A receive that times out is left pending and collected by
 * the next receive; failures are logged and mostly returned as result objects carrying error
 * codes.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Soltano.Driver.Common;
using Soltano.Driver.Contracts;
using Soltano.ErrorCodes;
using Soltano.Logger.Contracts;

namespace Soltano.Protocol.TcpIp
{
	/// <inheritdoc />
	public class ProtocolTcpIp : ProtocolCommon
	{
		/// <summary>
		/// default connect timeout time in millisec.
		/// </summary>
		private const int ConnectTimeoutDefault = 2000;
		/// <summary>
		/// default disconnect timeout time in millisec.
		/// </summary>
		private const int DisconnectTimeoutDefault = 2000;
		/// <summary>
		/// error code for an invalid timeout argument.
		/// </summary>
		private const uint InvalidTimeoutError = 0xDDE11009;
		/// <summary>
		/// error code for invalid transmit data.
		/// </summary>
		private const uint InvalidDataError = 0xDDE1100A;
		/// <summary>
		/// Target endpoint, fixed at construction and reused by every Connect, including the ones
		/// Reconnect makes.
		/// </summary>
		private readonly IPAddress _ipAddress;
		private readonly int _port;
		/// <summary>
		/// Replaced with a new client and stream on each Connect, so other methods always see the
		/// most recent connection.
		/// </summary>
		private TcpClient _tcpClient;
		private NetworkStream _tcpStream;
		/// <summary>
		/// Set after each successful transmit. ReceiveFrame subtracts it from the current time to
		/// log how long the answer took.
		/// </summary>
		private DateTime _txTime;
		/// <summary>
		/// Starts at the default and is overwritten by any nonzero Connect timeout. Reconnect
		/// passes it back to Connect, so the last explicit value persists.
		/// </summary>
		private int _connectTimeout;
		/// <summary>
		/// Read left running by a timed-out receive, with the buffer it fills. Taken up by the next receive.
		/// </summary>
		private Task<int> _pendingRx;
		/// <summary>
		/// Holds the buffer the pending read is filling. This may differ from the buffer of the
		/// receive that later collects the result.
		/// </summary>
		private byte[] _pendingRxBuffer;

		/// <summary>
		/// initializing constructor.
		/// </summary>
		/// <param name="ipAddress">target ip-address</param>
		/// <param name="port">target port converted to int</param>
		/// <param name="linkParent">pointer to link of the driver instance</param>
		/// <param name="configData">dictionary base on an configuration string</param>
		/// <param name="log">optional external logger</param>
		/// <param name="logMask">optional external logger mask</param>
		public ProtocolTcpIp(IPAddress ipAddress, int port, Driver.Common.LinkCommon linkParent, System.Collections.Generic.Dictionary<string,string> configData, ISoltanoLog log, LogCat logMask)
			: base(linkParent, configData, log, logMask | LogCat.LogProtocol)
		{
			// Only stores the settings; no socket is opened until Connect is called.
			Log.RNeop?.Neop("enter", LinkId, LogMask, LogCat.LogCommunication);

			_ipAddress = ipAddress;
			_port = port;
			_connectTimeout = ConnectTimeoutDefault;
		}

		/// <summary>
		/// create a tcpClient instance.
		/// </summary>
		/// <param name="timeout">optional call specific timeout</param>
		/// <returns>extended result information</returns>
		public override DriverResult Connect(int timeout = 0)
		{
			Log.RNeop?.Neop("enter", LinkId, timeout, LogMask, LogCat.LogCommunication);

			//optional timeout of driver connect call
			if (timeout != 0)
			{
				// A zero timeout keeps the previously stored value rather than resetting to the
				// default.
				_connectTimeout = timeout;
			}

			try
			{
				//create an instance of the tcpClient class
				_tcpClient = new TcpClient();

				// Starts an asynchronous connect and bounds it with a wait on its handle, so a
				// host that does not answer cannot block longer than _connectTimeout milliseconds.
				IAsyncResult result = _tcpClient.BeginConnect(_ipAddress, _port, null, null);

				if (!result.AsyncWaitHandle.WaitOne(_connectTimeout))
				{
					// On timeout the client is closed first, so EndConnect then throws. The catch
					// blocks below turn that exception into a communication fault result.
					_tcpClient.Close();
					_tcpClient.EndConnect(result);
				}
			}
			catch (SocketException sExc)
			{
				Log.ROn?.Catch("ABORT: socket exception at TcpClient(...)", LinkId, sExc.HResult, sExc.ToString(), LanrovelError.Generic | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new DriverResult(LanrovelError.Generic | LanrovelError.FaultCommunication);
			}
			catch (Exception exc)
			{
				// One particular HResult, compared by value, is logged as "not connected" instead
				// of as a generic exception. Both paths return the same fault code.
				if ((uint)exc.HResult != 0x80004003)
				{
					Log.ROn?.Catch("ABORT: any exception at TcpClient(...)", LinkId, exc.HResult, exc.ToString(), LanrovelError.Generic | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
					return new DriverResult(LanrovelError.Generic | LanrovelError.FaultCommunication);
				}
				Log.ROn?.Abort("TcpClient not connected", LinkId, _connectTimeout, LanrovelError.Generic | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new DriverResult(LanrovelError.Generic | LanrovelError.FaultCommunication);
			}

			// Also covers a connect that finished within the time limit but did not leave the
			// socket connected.
			if (!_tcpClient.Connected)
			{
				Log.ROn?.Abort("TcpClient not connected", LinkId, _connectTimeout, LanrovelError.Generic | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new DriverResult(LanrovelError.Generic | LanrovelError.FaultCommunication);
			}

			Log.RDbg?.Dbg("new TcpClient", LinkId, _tcpClient.ToString(), _tcpClient.Connected, LogMask);
			try
			{
				//get access to the underlaying stream
				_tcpStream = _tcpClient.GetStream();
				// A read still pending from an earlier stream must not be collected by receives on
				// this new stream, so it is dropped here.
				_pendingRx = null;
				Log.RDbg?.Dbg("new NetworkStream", LinkId, LogMask);
			}
			catch (Exception exc)
			{
				Log.ROn?.Catch("ABORT: any Exception GetStream()", LinkId, exc.HResult, exc.ToString(), LanrovelError.Generic | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new DriverResult(LanrovelError.Generic | LanrovelError.FaultCommunication);
			}
			Log.RDbg?.Dbg("stream created", LinkId, _tcpStream.ToString(), _tcpStream.CanRead, _tcpStream.CanWrite, LogMask);

			// Reaching this point means the client is connected and the stream exists; an empty
			// DriverResult signals success.
			Log.RStd?.Std("leave", LinkId, _tcpClient.Client.LocalEndPoint.ToString(), LogMask, LogCat.LogCommunication);
			return new DriverResult();
		}

		/// <summary>
		/// driver disconnect time includes stream and TcpClient close
		/// </summary>
		/// <returns>extended result information</returns>
		public DriverResult Disconnect()
		{
			Log.RNeop?.Neop("enter", LinkId, LogMask);

			try
			{
				//driver disconnect time includes stream and TcpClient close
				_tcpStream?.Close((int)DriverHelper.GetConfigValue(ConfigData, "DisconnectTimeout", DisconnectTimeoutDefault, typeof(int), Log, LogMask));
			}
			catch (Exception exc)
			{
				Log.ROn?.Catch("ABORT  stream.close() failed", LinkId, exc.HResult, exc.ToString(), LogMask, LogCat.LogCommunication);
				return new DriverResult(exc.HResult, LanrovelExtErrorClass.Exception);
			}

			try
			{
				// Runs only if closing the stream succeeded; a failure there returns before the
				// client is closed.
				_tcpClient?.Close();
			}
			catch (Exception exc)
			{
				Log.ROn?.Catch("ABORT  TcpClient.close() failed", LinkId, exc.HResult, exc.ToString(), LogMask, LogCat.LogCommunication);
				return new DriverResult(exc.HResult, LanrovelExtErrorClass.Exception);
			}
			Log.RNeop?.Neop("leave", LinkId, 0, LogMask, LogCat.LogCommunication);
			return new DriverResult();
		}

		/// <summary>
		/// Runs a full Disconnect and then Connect with the stored timeout, and returns the first
		/// failed result. Both frame methods use it when the stream can no longer be used.
		/// </summary>
		private DriverResult Reconnect()
		{
			Log.RStd?.Std("enter", LinkId, LogMask);

			DriverResult res = Disconnect();

			if (res.Failed)
			{
				Log.ROn?.Abort("Disconnect failed", LinkId, res.ErrorCode, LogMask);
				return res;
			}

			res = Connect(_connectTimeout);

			if (res.Failed)
			{
				Log.ROn?.Abort("Connect failed", LinkId, res.ErrorCode, LogMask);
				return res;
			}

			Log.RStd?.Std("leave", LinkId, LogMask);
			return res;
		}

		/// <summary>
		/// Races a stream read against Task.Delay(timeout). It returns the byte count, 0 when the
		/// peer sent nothing, or -1 when the delay wins. The read is not cancelled on timeout, so
		/// it is kept in _pendingRx for the next call.
		/// </summary>
		private async Task<int> Receive(byte[] buffer, int timeout)
		{
			Log.RNeop?.Neop("start async RX", LinkId, timeout, LogMask, LogCat.LogCommunication);
			int rxCnt = 0;
			// On timeout the read task keeps running and is taken up again by the next call,
			// so data it receives later is not lost.
			Task<int> receiveTask = _pendingRx;
			// When a previous read is still pending, this call waits on that read and its buffer
			// instead of starting a new one.
			byte[] rxBuffer = receiveTask != null ? _pendingRxBuffer : buffer;
			if (receiveTask == null)
			{
				// The lambda captures this call's buffer, which is also the one stored in
				// _pendingRxBuffer if this read times out.
				async Task<int> ReceiveTask() => await _tcpStream.ReadAsync(buffer, 0, buffer.Length);
				receiveTask = Task.Run(ReceiveTask);
			}
			var timeoutTask = Task.Delay(timeout);

			if ((await Task.WhenAny(receiveTask, timeoutTask)) != receiveTask)
			{
				// Keeping the task and its buffer means bytes that arrive after the timeout are
				// returned by the next Receive instead of being lost.
				_pendingRx = receiveTask;
				_pendingRxBuffer = rxBuffer;
				rxCnt = -1;
			}
			else
			{
				_pendingRx = null;
				rxCnt = await receiveTask;
				// The result came from an earlier call's buffer, so it is copied into the caller's
				// buffer and cut to the caller's length. For example, 300 bytes read into an old
				// 1024-byte buffer with a new 256-byte buffer gives 256 copied bytes and a count
				// of 256.
				if (rxBuffer != buffer)
				{
					rxCnt = Math.Min(rxCnt, buffer.Length);
					Array.Copy(rxBuffer, 0, buffer, 0, rxCnt);
				}
			}
			Log.RNeop?.Neop("completed async RX", LinkId, rxCnt, LogMask, LogCat.LogCommunication);

			return rxCnt;
		}

		/// <inheritdoc />
		public RxFrameRes ReceiveFrame(uint bufferSize, int timeout)
		{
			Log.RNeop?.Neop("enter", LinkId, timeout, LogMask);

			// A zero timeout is rejected up front, because Task.Delay(0) would end the race at
			// once.
			if (timeout == 0)
			{
				Log.ROn?.Abort("invalid timeout", LinkId, timeout, InvalidTimeoutError, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(InvalidTimeoutError);
			}
			// A fresh buffer on every call, so a caller that keeps an earlier result's array does
			// not see it overwritten.
			byte[] rdData = new byte[bufferSize];

			try
			{
				// An unreadable stream triggers one Reconnect before reading. This also drops any
				// pending read, because Connect clears _pendingRx.
				if (!_tcpStream.CanRead)
				{

					Log.ROn?.Error("reconnect on socket error", LinkId, LogMask);
					DriverResult res = Reconnect();
					if (res.Failed)
					{
						Log.ROn?.Abort("reconnect failed", LinkId, res.ErrorCode, LogMask);
						return new RxFrameRes(res);
					}
				}
				_tcpStream.ReadTimeout = timeout;
			}
			catch (Exception exc)
			{
				Log.ROn?.Catch("ABORT: not connected", LinkId, exc.ToString(), LanrovelError.Generic | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.Generic | LanrovelError.FaultCommunication);
			}

			int rxCnt;
			try
			{
				 // Blocks the calling thread on the async race; exceptions from the read arrive
				 // through .Result.
				 rxCnt = Receive(rdData, timeout).Result;
			}
			catch (ArgumentNullException arNuExc)
			{
				Log.ROn?.Catch("ABORT: invalid buffer", LinkId, arNuExc.ToString(), arNuExc.HResult, LanrovelError.BadParameter | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.BadParameter | LanrovelError.FaultCommunication);
			}
			catch (ArgumentOutOfRangeException arOoRnExc)
			{
				Log.ROn?.Catch("ABORT: invalid argument", LinkId, 0, rdData.Length, arOoRnExc.ToString(), arOoRnExc.HResult, LanrovelError.BadArgument | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.BadArgument | LanrovelError.FaultCommunication);
			}
			catch (ArgumentException arExc)
			{
				Log.ROn?.Catch("ABORT: invalid argument", LinkId, arExc.ToString(), arExc.HResult, LanrovelError.BadArgument | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.BadArgument | LanrovelError.FaultCommunication);
			}
			catch (ObjectDisposedException odExc)
			{
				Log.ROn?.Catch("ABORT: stream closed, lost connection", LinkId, odExc.ToString(), odExc.HResult, LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication);
			}
			catch (SocketException sExc)
			{
				Log.ROn?.Catch("ABORT: socket exception, lost connection", LinkId, sExc.ToString(), sExc.HResult, LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication);
			}
			catch (AggregateException agGeExc)
			{
				Log.ROn?.Catch("ABORT: aggregate exception, lost connection", LinkId, agGeExc.ToString(), agGeExc.HResult, LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication);
			}
			catch (Exception exc)
			{
				Log.ROn?.Catch("ABORT: any Exception", LinkId, exc.HResult, exc.ToString(), LogMask, LogCat.LogCommunication);
				return new RxFrameRes(exc.HResult, LanrovelExtErrorClass.Exception);
			}

			// -1 is the timeout value from Receive. The read it started stays pending for the next
			// call.
			if (rxCnt == -1)
			{
				Log.ROn?.Abort("Timeout", LinkId, rxCnt, LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication);

			}

			// A read of zero bytes means the peer closed its side, so it is treated as a lost
			// connection.
			if (rxCnt == 0)
			{
				Log.ROn?.Abort("empty RX", LinkId, rxCnt, LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new RxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication);
			}

			// This trimmed copy is only passed to the log. The result below carries the full
			// rdData array together with rxCnt.
			var copyBuffer = new byte[rxCnt];
			Array.Copy(rdData, 0, copyBuffer, 0, rxCnt);

			TimeSpan timeDiff = DateTime.UtcNow - _txTime;
			Log.RStd?.Std("leave RX", LinkId, copyBuffer, timeDiff.TotalMilliseconds.ToString("N0", CultureInfo.InvariantCulture), LogMask, LogCat.LogCommunication);
			return new RxFrameRes(rdData, rxCnt);
		}

		/// <summary>
		/// Races a stream write against Task.Delay(timeout). It returns data.Length if the write
		/// task finished first, otherwise -1. A write that loses the race is not tracked further.
		/// </summary>
		private async Task<int> Transmit(byte[] data, int timeout)
		{
			Log.RNeop?.Neop("start async TX", LinkId, data.Length, timeout, LogMask, LogCat.LogCommunication);
			Int32 txCnt = -1;
			async Task TransmitTask() => await _tcpStream.WriteAsync(data, 0, data.Length);
			var transmitTask = Task.Run(TransmitTask);
			var timeoutTask = Task.Delay(timeout);
			
			// The write task finishing first counts as success even if it faulted. Its exception
			// is not observed here.
			if ((await Task.WhenAny(transmitTask, timeoutTask)) == transmitTask)
			{
				txCnt = data.Length;
			}
			Log.RNeop?.Neop("completed async TX", LinkId, LogMask, LogCat.LogCommunication);

			return txCnt;
		}

		/// <inheritdoc />
		public TxFrameRes TransmitFrame(byte[] data, int timeout)
		{
			Log.RNeop?.Neop("enter", LinkId, data.Length, timeout, LogMask);

			try
			{
				// WriteTimeout is set before the argument checks and inside the try, so any
				// exception from the setter is reported through the not-connected catch below.
				_tcpStream.WriteTimeout = timeout;

				if (timeout == 0)
				{
					Log.ROn?.Abort("invalid timeout", LinkId, timeout, InvalidTimeoutError, LogMask, LogCat.LogCommunication);
					return new TxFrameRes(InvalidTimeoutError);
				}

				// An empty frame is refused with its own error code and the Contravent class.
				if (data.Length == 0)
				{
					Log.ROn?.Abort("invalid data", LinkId, timeout, InvalidDataError, LogMask, LogCat.LogCommunication);
					return new TxFrameRes(InvalidDataError, LanrovelExtErrorClass.Contravent);
				}

				if (!_tcpStream.CanWrite)
				{
					Log.ROn?.Error("reconnect on socket error", LinkId, LogMask);
					DriverResult res = Reconnect();

					if (res.Failed)
					{
						Log.ROn?.Abort("reconnect failed", LinkId, res.ErrorCode, LogMask);
						return new TxFrameRes(res);
					}
				}
			}
			catch (Exception exc)
			{
				Log.ROn?.Catch("ABORT: not connected", LinkId, exc.ToString(), LanrovelError.Generic | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.Generic | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}

			int txCnt = 0;

			try
			{
				// Blocks on the async race. _txTime is updated only when the call returns, which
				// includes the timeout case where txCnt is -1.
				txCnt = Transmit(data, timeout).Result;
				_txTime = DateTime.UtcNow; //record transmit time
			}
			catch (ArgumentNullException arNuExc)
			{
				Log.ROn?.Catch("ABORT: invalid buffer", LinkId, arNuExc.ToString(), LanrovelError.BadParameter | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.BadParameter | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}
			catch (ArgumentOutOfRangeException arOoREmExc)
			{
				Log.ROn?.Catch("ABORT:invalid argument", LinkId, 0, data.Length, arOoREmExc.ToString(), (LanrovelError.BadArgument | LanrovelError.FaultCommunication), LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.BadArgument | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}
			catch (ArgumentException argExc)
			{
				Log.ROn?.Catch("ABORT: invalid argument", LinkId, argExc.ToString(), LanrovelError.BadArgument | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.BadArgument | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}
			catch (Exception exc)
			{
				//reconnect after exception and rewrite
				TxFrameRes res = TxRetryOnException(exc, data, timeout, ref txCnt);

				if (res.Failed)
				{
					Log.ROn?.Abort(res.ErrorCode, LogMask);
					return res;
				}
			}

			if (txCnt == -1) //transmit fails
			{
				Log.ROn?.Abort("Timeout", LinkId, LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}

			Log.RStd?.Std("leave TX", LinkId, data, LogMask, LogCat.LogCommunication);
			// Success reports the full frame length, because the stream write either sends all of
			// data or does not finish in time.
			return new TxFrameRes((uint)(data.Length));
		}

		/// <summary>
		/// Reconnects and writes the same data once more, setting txCnt by reference. A successful
		/// result here can still have txCnt at -1 if the rewrite timed out. TransmitFrame checks
		/// for that case after this returns.
		/// </summary>
		private TxFrameRes TxRetryOnException(Exception exc, byte[] data, int timeout, ref int txCnt)
		{
			Log.RStd?.Std("reconnect on Exception", LinkId, exc.HResult, exc.ToString(), LogMask, LogCat.LogCommunication);
			DriverResult res = Reconnect();

			if (res.Failed)
			{
				Log.ROn?.Abort("reconnect failed", LinkId, res.ErrorCode, LogMask);
				return new TxFrameRes(res);
			}
			Log.RNeop?.Neop("rewrite", LinkId, data.Length, LogMask);

			try
			{
				 // The rewrite uses the stream that Reconnect has just opened.
				 txCnt = Transmit(data, timeout).Result;
				_txTime = DateTime.UtcNow; //record transmit time
			}
			catch (ObjectDisposedException odExc)
			{
				Log.ROn?.Catch("ABORT: stream disposed, lost connection", LinkId, odExc.HResult, odExc.ToString(), LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}
			catch (InvalidOperationException invOpExc)
			{
				Log.ROn?.Catch("ABORT: stream in use, lost connection", LinkId, invOpExc.HResult, invOpExc.ToString(), LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}
			catch (SocketException sExc)
			{
				Log.ROn?.Catch("ABORT: socket exception, lost connection", LinkId, sExc.ErrorCode, sExc.ToString(), LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LogMask, LogCat.LogCommunication);
				return new TxFrameRes(LanrovelError.FaultCommLost | LanrovelError.FaultCommunication, LanrovelExtErrorClass.NotConnectedMask);
			}
			catch (Exception e)
			{
				Log.ROn?.Catch("ABORT: any Exception", LinkId, e.HResult, e.ToString(), LogMask, LogCat.LogCommunication);
				return new TxFrameRes(e.HResult, LanrovelExtErrorClass.Exception);
			}

			// Returned whenever the rewrite call did not throw, whatever txCnt now holds.
			return new TxFrameRes((uint)(data.Length));
		}
	}
}
