namespace Soltano.Service.Contracts
{
    /// <summary> The class of an error code that is an exception's HResult. </summary>
    public enum ErrorTypeEnum
    {
        Exception = 1,
    }
}
