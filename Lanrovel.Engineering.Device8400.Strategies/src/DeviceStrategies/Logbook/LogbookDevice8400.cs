namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook
{
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;

	using Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.LogbookBaseLine;
	using Lanrovel.Engineering.ServiceDataUpload.Contracts.Model;

	/// <summary>
	/// Logbook of the 8400 drives with trace items: the columns of the BaseLine logbook, followed by
	/// the trace columns the reader adds.
	/// </summary>
	internal class LogbookDevice8400 : LogbookBase
	{
		private readonly List<LogbookColumn> columns = new List<LogbookColumn>(new LogbookDevice8400BaseLine().Columns);

		public override ReadOnlyCollection<LogbookColumn> Columns
		{
			get { return new ReadOnlyCollection<LogbookColumn>(this.columns.ToList()); }
		}

		public void AddLogbookColumns(LogbookColumn column)
		{
			this.columns.Add(column);
		}

		/// <summary>
		/// True when an entry with the same raw bytes is in the logbook already.
		/// </summary>
		public bool Contains(LogbookItemDevice8400 item)
		{
			return this.Items.OfType<LogbookItemDevice8400>().Any(entry => entry.EqualRawData(item.RawData));
		}
	}
}
