namespace Lanrovel.Engineering
{
    /// <summary>
    /// Outcome of an operation that returns nothing: the error, or null when it succeeded.
    /// </summary>
    public interface IDoneResult
    {
        object ErrorObject { get; }
    }
}
