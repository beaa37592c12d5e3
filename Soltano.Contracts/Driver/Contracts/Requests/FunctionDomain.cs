namespace Soltano.Driver.Contracts.Requests
{
    /// <summary> The domain (error class) a result code belongs to. </summary>
    public enum FunctionDomain : uint
    {
        Service = 0x1000,
    }
}
