/*
 * Reads a device's logbook row by row over parameter communication, streams each new row to an
 * observer and collects the rows in a LogbookDevice8400. For each row, Read writes the row index
 * to one code and reads the row's bytes from another. It then builds an item from those bytes, the
 * error list and the logbook settings, both loaded lazily from the device's LXD description. The
 * loop runs while the state is Reading and stops on abort, a failed read, an entry with zero id
 * and time, or a repeated record. Abort only sets a flag checked between rows, and DeleteLogbook
 * writes 1 to a single parameter code.
 */
namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook
{
	using System;
	using System.Collections.ObjectModel;

	using Lanrovel;
	using Lanrovel.StrategyLibrary.Device8400;

	[StrategyComponent]
	internal class LogbookReaderDevice8400 : Lanrovel.Engineering.ServiceDataUpload.Contracts.Strategies.ILogbookStrategy, Lanrovel.Engineering.Device.Contracts.Strategies.IDeviceStrategy
	{
		/// <summary>
		/// Set by Abort and cleared at the start of each Read; the loop checks it before each row
		/// is read.
		/// </summary>
		private bool abortPending = false;
		private readonly object logbookLock = new object();
		/// <summary>
		/// Drives the Read loop and changes only through SetState, so the observer hears every
		/// change.
		/// </summary>
		private Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState currentState;
		private LogBookSetting logBookSetting = null;
		private LanrovelXmlDocument.LXDErrorList lxdErrorList = null;
		private Lanrovel.Engineering.Device.Contracts.Services.ILxdDescriptionManager lxdDescriptionManager = null;
		private Parameter.Contracts.Services.IParameterManager parameterManager = null;

		public LogbookReaderDevice8400()
			: base()
		{
		}

		[Microsoft.Practices.Unity.Dependency]
		public Parameter.Contracts.Services.IParameterCommunication ParameterCommunication { get; set; }

		[Microsoft.Practices.Unity.Dependency]
		public Engineering.Device.Contracts.Services.ILxdDescriptionManager LxdDescriptionManager
		{
			// While the field is still null, SystemManager.InjectServices is asked to fill this
			// object's dependencies before the field is returned.
			get
			{
				if (this.lxdDescriptionManager == null)
				{
					Lanrovel.Engineering.SystemManager.InjectServices(this);
				}
				return this.lxdDescriptionManager;
			}
			set
			{
				this.lxdDescriptionManager = value;
			}
		}

		[Microsoft.Practices.Unity.Dependency]
		public Parameter.Contracts.Services.IParameterManager ParameterManager
		{
			// Same lazy injection as LxdDescriptionManager.
			get
			{
				if (this.parameterManager == null)
				{
					Lanrovel.Engineering.SystemManager.InjectServices(this);
				}
				return this.parameterManager;
			}
			set
			{
				this.parameterManager = value;
			}
		}
		public Lanrovel.Model.Device.IDevice Device { get; set; }
		public Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.ILogbook Read(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.ILogbookReaderObserver subscriber)
		{
			// Zero-based row index sent to the device. It is incremented on every read, so after
			// the loop it equals the number of rows requested.
			uint pointer = 0;
			this.abortPending = false;

			bool readNextWithoutDelay = false;

			LogbookDevice8400 full = new LogbookDevice8400();
			// Adds three source/value column pairs. With the settings' types (one Normed100, two
			// Bool), n = 0, 1 and 2 map to the first Normed100, the first Bool and the second
			// Bool.
			full.AddLogbookColumns(new Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookColumn(this.TraceItemSourceHeader(0), this.TraceItemSourceHeader(0)));
			full.AddLogbookColumns(new Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookColumn(this.TraceItemValueHeader(0), this.TraceItemValueHeader(0)));
			full.AddLogbookColumns(new Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookColumn(this.TraceItemSourceHeader(1), this.TraceItemSourceHeader(1)));
			full.AddLogbookColumns(new Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookColumn(this.TraceItemValueHeader(1), this.TraceItemValueHeader(1)));
			full.AddLogbookColumns(new Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookColumn(this.TraceItemSourceHeader(2), this.TraceItemSourceHeader(2)));
			full.AddLogbookColumns(new Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookColumn(this.TraceItemValueHeader(2), this.TraceItemValueHeader(2)));

			// Connecting goes straight to the subscriber and leaves currentState alone. SetState
			// then switches to Reading, which lets the loop start.
			subscriber.OnStateChanged(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState.Connecting, null, null);
			this.SetState(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState.Reading, subscriber);

			// Raw bytes of the previous row read, kept whether or not that row was added, so the
			// device returning the same record again ends the read.
			byte[] lastData = null;
			while (this.currentState == Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState.Reading)
			{
				if (this.abortPending)
				{
					this.SetState(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState.Aborted, subscriber);
					break;
				}

				if (readNextWithoutDelay)
				{
					readNextWithoutDelay = false;
				}

				// A null row means the write or the read failed, or ReadValue caught a
				// NullReferenceException; the reader ends in Error.
				LogbookItemDevice8400 row = this.ReadValue(pointer++);
				if (row == null)
				{
					this.SetState(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState.Error, subscriber);
					break;
				}

				// Cycle  was complete, there is no upper log bookl entry
				if (row.ErrorId == 0x00 && row.Time == 0)
				{
					this.SetState(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState.Completed, subscriber);
					break;
				}

				// Last log entry is equal before last log entry, there is no upper log bookl entry
				if (row.EqualRawData(lastData))
				{
					this.SetState(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState.Completed, subscriber);
					break;
				}

				lastData = row.RawData;

				// Rows already in the logbook are skipped and the subscriber is not told, but
				// pointer has still advanced.
				if (full.Contains(row))
				{
					readNextWithoutDelay = true;
					continue;
				}

				lock (this.logbookLock)
				{
					full.AddItem(row);
				}
				subscriber.OnItemRead(row);
				// While reading, progress is reported against a fixed total of 400.
				subscriber.OnProgressChanged(400, Convert.ToInt32(pointer));
			}
			// On exit, current and total are both pointer, whichever way the loop ended.
			subscriber.OnProgressChanged(Convert.ToInt32(pointer), Convert.ToInt32(pointer));
			return full;
		}
		public ReadOnlyCollection<Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookColumn> LogbookColumns
		{
			// Taken from a new, separate LogbookDevice8400, not from the instance Read builds.
			get { return new LogbookDevice8400().Columns; }
		}

		public void Abort()
		{
			this.abortPending = true;
		}
		public Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.ILogbookItem ConvertToLogbookItem(object data)
		{
			return null;
		}
		public bool CanDeleteLogbook
		{
			get { return true; }
		}
		public IResult<bool> DeleteLogbook()
		{
			// Starts as false. A successful write replaces it with true; on error the write result
			// itself is returned instead.
			IResult<bool> deleteLogBookResult = new Result<bool>(false, null);

			IResult<Parameter.Contracts.Model.ParameterId, bool> writeLogBookResult =
								this.ParameterCommunication.WriteByte(this.Device, new Parameter.Contracts.Model.CodeId(0x0002, 0x15), 1);
			if (!writeLogBookResult.HasError)
			{
				deleteLogBookResult = new Result<bool>(true, null);
			}
			else
			{
				deleteLogBookResult = writeLogBookResult;
			}

			return deleteLogBookResult;
		}
		/// <summary>
		/// Built on first use from the device's LXD description and cached, so a later change to
		/// Device does not rebuild it.
		/// </summary>
		private LogBookSetting LogBookSetting
		{
			get
			{
				if (this.logBookSetting == null)
				{
					Lanrovel.Engineering.Lxd.Common.LXDDevice lxDevice = this.LxdDescriptionManager.GetLxd(this.Device);
					this.logBookSetting = new LogBookSetting(this.Device, lxDevice, this.ParameterManager);
				}
				return this.logBookSetting;
			}
		}

		/// <summary>
		/// Read from the LXD description on first use. A null description throws
		/// NullReferenceException here, which ReadValue catches.
		/// </summary>
		private LanrovelXmlDocument.LXDErrorList LxdErrorList
		{
			get
			{
				if (this.lxdErrorList == null)
				{
					Lanrovel.Engineering.Lxd.Common.LXDDevice lxDevice = this.LxdDescriptionManager.GetLxd(this.Device);
					this.lxdErrorList = lxDevice.ErrorList;
				}
				return this.lxdErrorList;
			}
		}

		/// <summary>
		/// Notifies only on an actual change, so setting the current state again sends nothing.
		/// </summary>
		private void SetState(Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.LogbookReaderState value, Lanrovel.Engineering.ServiceDataUpload.Contracts.Model.ILogbookReaderObserver observer)
		{
			if (this.currentState != value)
			{
				this.currentState = value;
				observer.OnStateChanged(this.currentState, null, null);
			}
		}
		/// <summary>
		/// Selects the row by writing its index as a single byte, then reads that row's bytes. An
		/// item is built only when both steps succeed; otherwise the result is null.
		/// </summary>
		private LogbookItemDevice8400 ReadValue(uint line)
		{
			try
			{
				IResult<Parameter.Contracts.Model.ParameterId, bool> writeResult =
											this.ParameterCommunication.WriteByte(this.Device, new Parameter.Contracts.Model.CodeId(0x00AB, 0), (byte)line);
				if (!writeResult.HasError)
				{
					IResult<Parameter.Contracts.Model.ParameterId, byte[]> readResultData =
											this.ParameterCommunication.ReadByteArray(this.Device, new Parameter.Contracts.Model.CodeId(0x00A7, 0));
					if (!readResultData.HasError)
					{
						byte[] buffer = readResultData.ResultObject;
						return new LogbookItemDevice8400(line, this.LxdErrorList, this.LogBookSetting, buffer);
					}
				}
			}
			catch (NullReferenceException)
			{
				// in case of no file is present
				return null;
			}
			catch (Exception)
			{
				throw;
			}
			return null;
		}

		/// <summary>
		/// Worked example with Normed100 (count 1) and Bool (count 2). n = 0 gives the Normed100
		/// text with 1. n = 1 passes cache 1 and gives Bool with 1. n = 2 gives Bool with 2. n = 3
		/// or more, or an empty type list, gives ???.
		/// </summary>
		private string TraceItemValueHeader(int n)
		{
			if (this.LogBookSetting == null) return "???";

			int cache = 0;
			int index = 0;
			foreach (TraceItemType t in this.LogBookSetting.TraceItemTypes)
			{
				if (n < cache + t.Count)
				{
					index = n - cache;

					string name = "";
					// based on test file data
					switch (t.DataType)
					{
						case "Normed100": name = Strings.TraceItemHeaderNormed100; break;
						case "Bool": name = Strings.TraceItemHeaderBool; break;
						default: name = "???"; break;
					}

					return string.Format(Lanrovel.Engineering.CultureSettings.RegionalSettings, "{0} {1}", name, index + 1);
				}
				else
				{
					cache += t.Count;
				}
			}
			return "???";
		}

		private string TraceItemSourceHeader(int n)
		{
			// Puts the source label in front of the value header, so each source column's text
			// matches its value column.
			return Strings.TraceItemHeaderSource + " " + this.TraceItemValueHeader(n);
		}
	}
}
