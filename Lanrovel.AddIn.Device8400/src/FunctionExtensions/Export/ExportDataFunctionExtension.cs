/*
 * Exports a device's data by letting the user choose a target device and handing the copy to
 * ImportDataFunctionExtension, source first and target second. The import extension supplies the
 * candidate devices for the selection window and performs the transfer. The injected predicate
 * alone decides which devices offer the export.
 */
using System;
using System.Windows.Forms;
using Lanrovel.Gui.CommonDialogs;
using Lanrovel.Gui.FunctionExtensions;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400.FunctionExtensions.Export
{
    /// <summary>
    /// Takes all data of a device into another device of its type whose connection state is the
    /// opposite one, as <see cref="ImportDataFunctionExtension"/> brings it the other way.
    /// </summary>
    public class ExportDataFunctionExtension : IExportDataFunctionExtension
    {
        private readonly Func<object, bool> isMatchingDeviceType;

        public ExportDataFunctionExtension(Func<object, bool> isMatchingDeviceType)
        {
            this.isMatchingDeviceType = isMatchingDeviceType;
        }

        public object Context { get; set; }

        public bool SupportsExportAllData(IDevice device)
        {
            return this.isMatchingDeviceType(device);
        }

        public void ExportAllData(IWin32Window owner, IDevice device)
        {
            // Shares this extension's Context, so the import runs in the same context.
            var import = new ImportDataFunctionExtension() { Context = this.Context };
            IDevice targetDevice;
            using (DeviceSelectionForm deviceSelectionForm = new DeviceSelectionForm())
            {
                deviceSelectionForm.Text = Strings.SelectAnotherDevice;
                deviceSelectionForm.Initialize(device, import.GetDeviceList(device));
                // Any result other than OK, such as a cancelled window, ends the export with
                // nothing transferred.
                if (deviceSelectionForm.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                targetDevice = deviceSelectionForm.SelectedDevice;
            }

            // A window that returns OK without a selected device also transfers nothing.
            if (targetDevice != null)
            {
                import.TransferAllData(owner, device, targetDevice);
            }
        }
    }
}
