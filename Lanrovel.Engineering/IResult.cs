namespace Lanrovel.Engineering
{
    /// <summary>
    /// Outcome of an operation; it has an error when <see cref="IDoneResult.ErrorObject"/> is set.
    /// </summary>
    public interface IResult : IDoneResult
    {
        bool HasError { get; }
    }

    /// <summary>Outcome that carries a value.</summary>
    public interface IResult<out TResult> : IResult
    {
        TResult ResultObject { get; }
    }

    /// <summary>
    /// Outcome that carries a value and the object it belongs to (a channel, item, parameter id);
    /// it also serves where only the value is asked for.
    /// </summary>
    public interface IResult<out TContext, out TResult> : IResult<TResult>
    {
        TContext ContextObject { get; }
    }
}
