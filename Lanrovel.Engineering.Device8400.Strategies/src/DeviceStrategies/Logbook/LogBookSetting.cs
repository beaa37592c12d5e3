/*
 * Holds the logbook settings for one device and gathers them once, at construction. They are a
 * ring-buffer capacity picked from the device's software identification, a fixed list of trace
 * item types, and five parameters fetched through the parameter manager. The manager is stored
 * before LoadFromCatalog runs, because loading needs it. When the device, its LXD description or
 * its identification is missing, the settings keep their defaults: capacity 0 and empty lists.
 */
namespace Lanrovel.Engineering.Device8400.Strategies.DeviceStrategies.Logbook
{
	using System;
	using System.Collections;
	using Lanrovel.Engineering.Parameter.Contracts.Model;
	using Lanrovel.Engineering.Parameter.Contracts.Services;

	internal class LogBookSetting
	{
		private int maxRingBufferItems = 0;
		private ArrayList traceItemTypes = new ArrayList();

		private ArrayList configParameters = new ArrayList();
		private IParameterManager parameterManager = null;

		public LogBookSetting(Lanrovel.Model.Device.IDevice device, Lanrovel.Engineering.Lxd.Common.LXDDevice lxdDevice, IParameterManager paramManager)
		{
			// A NullReferenceException while loading is swallowed and keeps whatever was filled in
			// before it. If GetParameter fails on a null manager, for example, the trace types and
			// capacity are already set but configParameters stays empty.
			try
			{
				this.parameterManager = paramManager;
				this.LoadFromCatalog(device, lxdDevice);
			}
			catch (NullReferenceException)
			{
				// seems Parameter or catalog is missing
			}
			catch (Exception)
			{
				throw;
			}
		}

		private void LoadFromCatalog(Lanrovel.Model.Device.IDevice device, Lanrovel.Engineering.Lxd.Common.LXDDevice lxdDevice)
		{
			if ((device == null) || (lxdDevice == null) || (lxdDevice.Identity == null) || (lxdDevice.Identity.LanrovelSoftwareIdentification == null))
			{
				return;
			}
			Lanrovel.Engineering.Lxd.Common.LXDLanrovelSoftwareIdentification lsi = lxdDevice.Identity.LanrovelSoftwareIdentification;
			// The order of these adds fixes how the reader's column headers map column numbers to
			// trace types.
			this.traceItemTypes.Add(new TraceItemType("Normed100", 1, 0xA4));
			this.traceItemTypes.Add(new TraceItemType("Bool", 2, 0xA3));
			if (lsi.EncodedType.StartsWith("E84AFGSC", StringComparison.Ordinal) || lsi.EncodedType.StartsWith("E84DFGSL", StringComparison.Ordinal) ||
				(lsi.EncodedType.StartsWith("E84AFGHC", StringComparison.Ordinal) && (lsi.TypedVersion <= Device8400.Strategies.DeviceStrategies.Logbook.LogBookSetting.HighLineVersionV4)))
			{
				this.maxRingBufferItems = 14;
			}
			else
			{
				this.maxRingBufferItems = 50;
			}

			// The order of these adds fixes each parameter's index in ConfigParameter. The first
			// code is the one DeleteLogbook in the reader writes.
			this.configParameters.Add(this.parameterManager.GetParameter(device, new CodeId(0x0002, 0x15)));
			this.configParameters.Add(this.parameterManager.GetParameter(device, new CodeId(0x00A3, 1)));
			this.configParameters.Add(this.parameterManager.GetParameter(device, new CodeId(0x00A3, 2)));
			this.configParameters.Add(this.parameterManager.GetParameter(device, new CodeId(0x00A4, 1)));
			this.configParameters.Add(this.parameterManager.GetParameter(device, new CodeId(0x00A9, 0)));
		}
		public int MaxRingBufferItems
		{
			get { return maxRingBufferItems; }
		}
		public ArrayList TraceItemTypes
		{
			get { return this.traceItemTypes; }
		}
		public ArrayList ConfigParameter
		{
			get { return this.configParameters; }
		}

		/// <summary>
		/// Inclusive upper version for the third prefix's 14-item capacity.
		/// </summary>
		private static readonly System.Version HighLineVersionV4 = new System.Version("4.0.0.0");

	}
}
