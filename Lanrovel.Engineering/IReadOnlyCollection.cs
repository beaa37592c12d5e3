namespace Lanrovel.Engineering
{
    /// <summary>A read-only list: its count, its items by position, enumerable.</summary>
    public interface IReadOnlyCollection<out T> : System.Collections.Generic.IReadOnlyList<T>
    {
    }
}
