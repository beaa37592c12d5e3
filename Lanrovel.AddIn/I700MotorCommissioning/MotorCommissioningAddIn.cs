namespace Lanrovel.AddIn.I700MotorCommissioning
{
    /// <summary>The add-in of the i700 motor commissioning; the repository holds none of its pages.</summary>
    public class MotorCommissioningAddIn : AddInWithoutPages
    {
    }
}
