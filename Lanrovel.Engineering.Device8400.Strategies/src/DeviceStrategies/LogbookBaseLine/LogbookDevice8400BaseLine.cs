/*
 * Models a logbook whose entries come from raw device records. The logbook class exposes seven
 * fixed columns and returns its items sorted by line number. Each entry parses its record on
 * construction into a ring index, a counter, a 32-bit error number and a timestamp. From bit
 * fields of the error number it derives type, subject and id, and it looks up texts in an LXD
 * error list. Values lists these as strings in the same order as the columns.
 */
namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.LogbookBaseLine
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;

	using Lanrovel;
	using Lanrovel.StrategyLibrary.Device8400;
	using Engineering.ServiceDataUpload.Contracts.Model;

	using Device8400.Strategies.DeviceStrategies.LogbookBaseLine;

	internal class LogbookDevice8400BaseLine : LogbookBase
	{
		private List<LogbookColumn> columns;
		public override ReadOnlyCollection<LogbookColumn> Columns
		{
			get
			{
				// Columns are created on first access; the ReadOnlyCollection wraps the cached
				// list instead of copying it.
				if (this.columns == null)
				{
					this.InitLogbookColumns();
				}
				return new ReadOnlyCollection<LogbookColumn>(this.columns);
			}
		}

		public void InitLogbookColumns()
		{
			if (this.columns == null)
			{
				this.columns = new List<LogbookColumn>() {
					new LogbookColumn("ColumnConsNo", Strings.ColumnConsNo),
					new LogbookColumn("ColumnNumerator", Strings.ColumnNumerator),
					new LogbookColumn("ColumnType", Strings.ColumnType),
					new LogbookColumn("ColumnSubjectMatter", Strings.ColumnSubjectMatter),
					new LogbookColumn("ColumnErrorText", Strings.ColumnErrorText),
					new LogbookColumn("ColumnTimestamp", Strings.ColumnTimestamp),
					new LogbookColumn("ColumnErrorNumber", Strings.ColumnErrorNumber) };
			}
		}

		/// <summary>
		/// Searches a sorted list built fresh by Items, using the list's default equality.
		/// </summary>
		public bool Contains(LogbookItemDevice8400BaseLine item)
		{
			return this.Items.Contains(item);
		}
		/// <summary>
		/// Every base item must be a LogbookItemDevice8400BaseLine, or the cast throws
		/// InvalidCastException. OrderBy is stable, so equal line numbers keep insertion order, and
		/// a new list is built on each access.
		/// </summary>
		public override ReadOnlyCollection<ILogbookItem> Items
		{
			get
			{
				var items = new List<LogbookItemDevice8400BaseLine>();

				foreach (ILogbookItem item in base.Items)
				{
					items.Add((LogbookItemDevice8400BaseLine)item);
				}

				items = items.OrderBy(o => o.LineNumber).ToList<LogbookItemDevice8400BaseLine>();

				var res = new List<ILogbookItem>();
				foreach (LogbookItemDevice8400BaseLine i in items)
				{
					res.Add(i);
				}

				return new ReadOnlyCollection<ILogbookItem>(res);
			}
		}
	}

	/// <summary>
	/// One logbook entry. The constructor keeps the raw buffer, stores the line number one-based
	/// and parses the buffer, ignoring whether parsing succeeded.
	/// </summary>
	internal class LogbookItemDevice8400BaseLine : ILogbookItem, IComparable
	{
		//initialized via controller
		private byte u8InternalRingIndex;
		private byte u8ErrorCounter;
		private uint u32ErrorNumber;
		private uint u32DeviceTimerStamp;

		private uint lineNumber;
		private LanrovelXmlDocument.LXDErrorList lxdErrorList = null;

		private byte[] rawData;

		public LogbookItemDevice8400BaseLine(uint lineNumber, LanrovelXmlDocument.LXDErrorList lxdErrorList, byte[] buffer)
		{
			this.lxdErrorList = lxdErrorList;
			this.rawData = buffer;
			this.lineNumber = lineNumber + 1;
			this.Read(buffer);
		}

		public byte[] RawData { get { return this.rawData; } }
		/// <summary>
		/// True only when both arrays are non-null, equal in length and equal byte for byte; null
		/// on either side gives false.
		/// </summary>
		public bool EqualRawData(byte[] data)
		{
			bool result = true;
			if (this.RawData != null)
			{
				if (data != null)
				{
					if (this.RawData.Length == data.Length)
					{
						for (int j = 0; j < this.RawData.Length; j++)
						{
							if (this.RawData[j] != data[j])
							{
								result = false;
								break;
							}
						}
					}
					else
					{
						result = false;
					}
				}
				else
				{
					result = false;
				}
			}
			else
			{
				result = false;
			}
			return result;
		}

		internal uint LineNumber
		{
			get { return this.lineNumber; }
			set { this.lineNumber = value; }
		}

		/// <summary>
		/// Error number bit fields, for example 0x08030005: type bits 26-29 = 2 (Trouble), subject
		/// bits 16-25 = 3, id bits 0-15 = 5, resource id bits 0-25 = 0x30005.
		/// </summary>
		private ErrorType ErrorTyp
		{
			get { return (ErrorType)((u32ErrorNumber >> 26) & 0xF); }
		}

		private uint ErrorSubject
		{
			get { return ((u32ErrorNumber >> 16) & 0x3FF); }
		}

		public uint ErrorId
		{
			get { return (u32ErrorNumber & 0xFFFF); }
		}

		private uint ErrorResourceId
		{
			get { return (u32ErrorNumber & 0x3FFFFFF); }
		}

		/// <summary>
		/// Types 10 to 15 fall through to the default unknown text.
		/// </summary>
		private string ErrorTypeText
		{
			get
			{
				switch (this.ErrorTyp)
				{
					case ErrorType.NoReaction: return Strings.ErrorTypeNoReaction;
					case ErrorType.PulseLock: return Strings.ErrorTypePulseLock;
					case ErrorType.Trouble: return Strings.ErrorTypeTrouble;
					case ErrorType.FastStop: return Strings.ErrorTypeFastStop;
					case ErrorType.ArretWarning: return Strings.ErrorTypeArretWarning;
					case ErrorType.Warning: return Strings.ErrorTypeWarning;
					case ErrorType.Information: return Strings.ErrorTypeInformation;
					case ErrorType.PlcRestart: return Strings.ErrorTypePlcRestart;
					case ErrorType.PlcColdstart: return Strings.ErrorTypePlcColdstart;
					case ErrorType.PlcStop: return Strings.ErrorTypePlcStop;
					default: return Strings.ErrorTypeUnknown;
				}
			}
		}

		/// <summary>
		/// Looks the subject number up in the error list. No match gives Strings.Unknown, and a
		/// NullReferenceException, such as from a null list, gives an empty string.
		/// </summary>
		private string ErrorSubjectText
		{
			get
			{
				try
				{
					foreach (LanrovelXmlDocument.LXDError subjectItem in lxdErrorList.Errors)
					{
						if (subjectItem != null && subjectItem.Number == (long)this.ErrorSubject)
						{
							return subjectItem.CDATA.ToString();
						}
					}

					return Strings.Unknown;
				}
				catch (NullReferenceException)
				{
					return string.Empty;
				}
				catch
				{
					throw;
				}
			}
		}
		/// <summary>
		/// Subjects 980 to 987 show the bare decimal id. Other subjects are looked up by the 26-bit
		/// resource id, so subject and id must both match an entry number. A NullReferenceException
		/// returns result as it stands, which is still empty at that point.
		/// </summary>
		public string ErrorText
		{
			get
			{
				string result = string.Empty;

				try
				{
					if (this.ErrorSubject >= 980 && this.ErrorSubject <= 987)
					{
						// Error Subject: 980 - 987
						result = this.ErrorId.ToString(System.Globalization.CultureInfo.InvariantCulture);
					}
					else
					{
						foreach (LanrovelXmlDocument.LXDError idItem in this.lxdErrorList.Errors)
						{
							if (idItem != null && idItem.Number == this.ErrorResourceId)
							{
								return idItem.CDATA.ToString(System.Globalization.CultureInfo.InvariantCulture);
							}
						}

						result = Strings.Unknown;
					}
				}
				catch (NullReferenceException)
				{
					return result;
				}
				catch
				{
					throw;
				}

				return result;
			}
		}

		public string ErrorNumberDecimal
		{
			// With the example above this gives 02.0003.00005.
			get { return string.Format(CultureSettings.RegionalSettings, "{0:d2}.{1:d4}.{2:d5}", (uint)this.ErrorTyp, this.ErrorSubject, this.ErrorId); }
		}
		public int Counter
		{
			get { return u8ErrorCounter; }
		}
		private string TimeAsString
		{
			get { return GetTimeAsString(this.u32DeviceTimerStamp); }
		}

		/// <summary>
		/// Hours do not wrap at 24: 3725 s is 1 h 2 min 5 s, giving 00001.02.05, and 90000 s gives
		/// 00025.00.00.
		/// </summary>
		internal static string GetTimeAsString(uint timeStamp_s)
		{
			uint seconds = timeStamp_s % 60;
			uint minutes = timeStamp_s / 60 % 60;
			uint stunden = timeStamp_s / 3600;

			return string.Format(CultureSettings.RegionalSettings, "{0:d5}.{1:d2}.{2:d2}", stunden, minutes, seconds);
		}
		public uint Time
		{
			get { return this.u32DeviceTimerStamp; }
		}

		internal ushort LogEntryId
		{
			get { return u8InternalRingIndex; }
		}

		public string GetValue(string columnName)
		{
			return string.Empty;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		public override string ToString()
		{
			return base.ToString();
		}

		/// <summary>
		/// Returns 0 when error id, time and type all match and 1 otherwise, including for null or
		/// another type; it never returns a negative value.
		/// </summary>
		public int CompareTo(object value)
		{
			LogbookItemDevice8400BaseLine other = value as LogbookItemDevice8400BaseLine;
			if (other == null)
			{
				return 1;
			}
			if (this.ErrorId == other.ErrorId && this.Time == other.Time && this.ErrorTyp == other.ErrorTyp)
			{
				return 0;
			}
			return 1;
		}
		public uint? ErrorCode
		{
			get { return this.ErrorId; }
		}

		/// <summary>
		/// The order matches the seven columns of LogbookDevice8400BaseLine.
		/// </summary>
		public ReadOnlyCollection<string> Values
		{
			get
			{
				return new ReadOnlyCollection<string>(new List<string>() {
												this.lineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
												this.Counter.ToString(System.Globalization.CultureInfo.InvariantCulture),
												this.ErrorTypeText,
												this.ErrorSubjectText,
												this.ErrorText,
												this.TimeAsString,
												this.ErrorNumberDecimal});
			}
		}

		public string Text
		{
			get { return this.ErrorText; }
		}

		/// <summary>
		/// Record layout: byte 0 ring index, bytes 1-4 skipped, byte 5 counter, bytes 6-7 skipped,
		/// bytes 8-11 error number, bytes 12-15 timestamp, read in BitConverter's platform byte
		/// order. A buffer too short for a field throws, which is caught as false and leaves the
		/// fields read before that point.
		/// </summary>
		public bool Read(byte[] buffer)
		{
			try
			{
				if (buffer == null)
				{
					return false;
				}

				int index = 0;
				u8InternalRingIndex = buffer[index];
				index++;
				index++;
				index++;
				index++;
				index++;
				u8ErrorCounter = buffer[index];
				index++;
				index += 2;
				u32ErrorNumber = BitConverter.ToUInt32(buffer, index);
				index += 4;
				u32DeviceTimerStamp = BitConverter.ToUInt32(buffer, index);
				index += 4;
				index += 4;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Values of the four-bit type field; 10 to 15 have no text of their own.
		/// </summary>
		public enum ErrorType
		{
			NoReaction = 0,
			PulseLock = 1,
			Trouble = 2,
			FastStop = 3,
			ArretWarning = 4,
			Warning = 5,
			Information = 6,
			PlcRestart = 7,
			PlcColdstart = 8,
			PlcStop = 9,
			Unknown = 10,
			Unknown1 = 11,
			Unknown2 = 12,
			Unknown3 = 13,
			Unknown4 = 14,
			Unknown5 = 15
		}
	}
}
