using System.Collections.Generic;
using System.Linq;

namespace Lanrovel.Engineering.Communication.Contracts.Model
{
    /// <summary>The result of a call for several connections, as <see cref="ICommunicationAdapter"/> gives it.</summary>
    public static class MultiConnectionResult
    {
        /// <summary>The results of the connections, and whether none has an error; it is an error when one has.</summary>
        public static IResult<IEnumerable<IResult<TContext, TResult>>, bool> Of<TContext, TResult>(IEnumerable<IResult<TContext, TResult>> results)
        {
            var list = results.ToList();
            var success = list.All(result => !result.HasError);
            return new Result<IEnumerable<IResult<TContext, TResult>>, bool>(list, success, !success);
        }
    }
}
