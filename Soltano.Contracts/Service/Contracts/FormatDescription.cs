namespace Soltano.Service.Contracts
{
    /// <summary> The class of the service's own error codes, which are written as numbers. </summary>
    public enum FormatDescription : uint
    {
        Decimal = 0x1000,
    }
}
