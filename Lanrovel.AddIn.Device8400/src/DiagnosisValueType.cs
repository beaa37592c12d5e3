namespace Lanrovel.AddIn.Device8400
{
    /// <summary>The diagnosis control of a module type and the title it is shown with.</summary>
    public class DiagnosisValueType
    {
        public System.Type DiagnosisControlType { get; set; }

        public string DiagnosisTitle { get; set; }
    }
}
