/*
 * Builds the WinForms diagnosis dialog for an 8400 device. The option picks the fieldbus, I/O or
 * safety maker, the maker supplies the control, and the control is wrapped in a sizable
 * DiagnosisExtensionForm captioned with the maker's Title.
 */
using System.Windows.Forms;
using Lanrovel.Gui.DiagnosisControl;
using Lanrovel.Model.Device;

namespace Lanrovel.AddIn.Device8400
{
    public static class Diagnosis8400DialogMaker
    {
        public static Form GetDiagnosisDialog(object context, DiagnosisOption option)
        {
            Form diagnosisDialog = null;
            IControlMaker controlMaker = null;
            switch (option)
            {
                case DiagnosisOption.FieldBusDiagnosis:
                    controlMaker = new Device8400FieldBusControlMaker();
                    break;
                case DiagnosisOption.IODiagnosis:
                    controlMaker = new Device8400IOControlMaker();
                    break;
                case DiagnosisOption.Safety:
                    controlMaker = new Device8400SafetyControlMaker();
                    break;
                
            }
            // An option other than the three handled cases leaves no maker, so the method returns
            // null.
            if (controlMaker == null)
            {
                return null;
            }

            var diagnosisControl = controlMaker.GetControl(context);
            if (diagnosisControl != null)
            {
			    // Initialize runs before the form is built. The cast gives null for a context that
			    // isn't an IDevice.
			    diagnosisControl.Initialize(context as IDevice);
                diagnosisDialog = new DiagnosisExtensionForm(diagnosisControl, controlMaker.Title, FormBorderStyle.Sizable);
            }

            // Null whenever the maker produced no control, so callers must check before showing
            // the dialog.
            return diagnosisDialog;
        }
    }
}
