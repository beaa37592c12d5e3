namespace Lanrovel.SOLTANO.Reference
{
    /// <summary> Error classes of service results. </summary>
    public enum SvrResult : uint
    {
        ServerError = 0x1000,
    }
}
