/*
 * Fixed description of a trace item kind: its data type name, how many items of that kind exist,
 * and a numeric code.
 */
namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook
{
	internal class TraceItemType
	{
		string type = null;
		int count = 0;
		int code = 0;

		internal TraceItemType(string type, int count, int code)
		{
			this.type = type;
			this.count = count;
			this.code = code;
		}

		public string DataType
		{
			get { return this.type; }
		}

		public int Count
		{
			get { return this.count; }
		}

		public int Code
		{
			get { return this.code; }
		}
	}
}
