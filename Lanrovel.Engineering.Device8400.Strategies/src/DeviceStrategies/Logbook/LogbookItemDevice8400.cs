namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;

	using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.LogbookBaseLine;
	using Lanrovel.Engineering.Parameter.Contracts.Model;
	using Lanrovel.Engineering.ServiceDataUpload.Contracts.Model;

	/// <summary>
	/// One entry of the 8400 logbook with trace items. Bytes 0 to 15 hold the error as a BaseLine
	/// entry does; then come the trace slots in the order of the setting's trace item types (the
	/// Normed100 slot, then the two Bool slots), 4 bytes each: the source as UInt16 and the value as
	/// Int16, little endian. The source is the number the device's source code (0xA4 for Normed100,
	/// 0xA3 for Bool, subcode = slot of that type) gives it, shown with that code's value text; a
	/// Normed100 value shows 16384 as 100 %, a Bool value 0 or 1.
	/// </summary>
	internal class LogbookItemDevice8400 : ILogbookItem
	{
		private const int TraceStart = 16;
		private const int TraceSlotSize = 4;
		private const double Normed100Scale = 16384.0;

		private readonly LogbookItemDevice8400BaseLine error;
		private readonly LogBookSetting logBookSetting;

		public LogbookItemDevice8400(uint lineNumber, LanrovelXmlDocument.LXDErrorList lxdErrorList, LogBookSetting logBookSetting, byte[] buffer)
		{
			this.error = new LogbookItemDevice8400BaseLine(lineNumber, lxdErrorList, buffer);
			this.logBookSetting = logBookSetting;
		}

		public uint ErrorId
		{
			get { return this.error.ErrorId; }
		}

		public uint Time
		{
			get { return this.error.Time; }
		}

		public byte[] RawData
		{
			get { return this.error.RawData; }
		}

		public bool EqualRawData(byte[] data)
		{
			return this.error.EqualRawData(data);
		}

		/// <summary>
		/// The error's values, then source and value of each trace slot.
		/// </summary>
		public ReadOnlyCollection<string> Values
		{
			get
			{
				var values = new List<string>(this.error.Values);
				int slot = 0;
				foreach (TraceItemType type in this.logBookSetting.TraceItemTypes)
				{
					for (int index = 0; index < type.Count; index++, slot++)
					{
						values.Add(this.SourceText(type, index, slot));
						values.Add(this.ValueText(type, slot));
					}
				}
				return new ReadOnlyCollection<string>(values);
			}
		}

		public string Text
		{
			get { return this.error.Text; }
		}

		public uint? ErrorCode
		{
			get { return this.error.ErrorCode; }
		}

		public string GetValue(string columnName)
		{
			return this.error.GetValue(columnName);
		}

		private int? Slot(int slot, int offset)
		{
			int position = TraceStart + (slot * TraceSlotSize) + offset;
			byte[] data = this.RawData;
			return data != null && data.Length >= position + 2 ? BitConverter.ToInt16(data, position) : (int?)null;
		}

		private string SourceText(TraceItemType type, int index, int slot)
		{
			int? source = this.Slot(slot, 0);
			if (source == null)
			{
				return string.Empty;
			}

			ushort number = (ushort)source.Value;
			var sourceCode = new CodeId(type.Code, index + 1);
			IParameter parameter = this.logBookSetting.ConfigParameter.OfType<IParameter>().FirstOrDefault(p => p.Id == sourceCode);
			string text = (parameter?.Option as IAllowedValueList)?.AllowedValues
				.Where(allowed => Convert.ToInt64(allowed.Key.Value, System.Globalization.CultureInfo.InvariantCulture) == number)
				.Select(allowed => allowed.Value).FirstOrDefault();
			return text ?? number.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		private string ValueText(TraceItemType type, int slot)
		{
			int? value = this.Slot(slot, 2);
			if (value == null)
			{
				return string.Empty;
			}

			return type.DataType == "Normed100"
				? string.Format(CultureSettings.RegionalSettings, "{0:0.00} %", value.Value * 100 / Normed100Scale)
				: (value.Value != 0 ? 1 : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
