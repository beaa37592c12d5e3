namespace Soltano.Driver.Common.Gci
{
    /// <summary> The transport a GCI link runs on. </summary>
    public enum ConnectionType
    {
        USB,
        OnBoardUsb,
        Tcp,
    }
}
