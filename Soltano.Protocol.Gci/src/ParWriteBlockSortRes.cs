/*
 * Holds write requests sorted into two lists, one for block access and one for single access, both
 * empty when created.
 */
using System.Collections.Generic;
using Soltano.Driver.Contracts;

namespace Soltano.Protocol.Gci
{
    public class ParWriteBlockSortRes
    {
        public List<DrvWriteParameterRequest> BlockAccessParameters { get; } = new List<DrvWriteParameterRequest>();
        public List<DrvWriteParameterRequest> SingleAccessParameters { get; } = new List<DrvWriteParameterRequest>();
    }
}
