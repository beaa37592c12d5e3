namespace Lanrovel.Engineering
{
    /// <summary>
    /// Outcome of an operation. Any error object (a message, an exception, an error code, a flag)
    /// marks it as failed.
    /// </summary>
    public class Result : IResult
    {
        public Result()
        {
        }

        public Result(object error)
        {
            this.ErrorObject = error;
        }

        public object ErrorObject { get; }

        public bool HasError => this.ErrorObject != null;
    }

    public class Result<TResult> : Result, IResult<TResult>
    {
        public Result(TResult result, object error = null)
            : base(error)
        {
            this.ResultObject = result;
        }

        public TResult ResultObject { get; }
    }

    public class Result<TContext, TResult> : Result<TResult>, IResult<TContext, TResult>
    {
        public Result(TContext context, TResult result, object error = null)
            : base(result, error)
        {
            this.ContextObject = context;
        }

        /// <summary> a flag as the error: true marks the result as failed, false leaves it without error </summary>
        public Result(TContext context, TResult result, bool hasError)
            : this(context, result, hasError ? (object)true : null)
        {
        }

        public TContext ContextObject { get; }
    }
}
