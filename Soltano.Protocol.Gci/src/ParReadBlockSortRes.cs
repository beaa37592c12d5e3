/*
 * Holds parameters sorted for reading into two lists, one for block access and one for single
 * access.
 */
using System.Collections.Generic;
using Soltano.Driver.Contracts;

namespace Soltano.Protocol.Gci
{
    public class ParReadBlockSortRes
    {
        public List<DrvParameter> BlockAccessParameters { get; } = new List<DrvParameter>();
        public List<DrvParameter> SingleAccessParameters { get; } = new List<DrvParameter>();
    }
}
