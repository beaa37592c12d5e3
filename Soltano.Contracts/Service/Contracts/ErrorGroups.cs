namespace Soltano.Service.Contracts
{
    /// <summary> Error classes of the service. </summary>
    public enum ErrorGroups : uint
    {
        INTERNAL = 0x1000,
    }
}
