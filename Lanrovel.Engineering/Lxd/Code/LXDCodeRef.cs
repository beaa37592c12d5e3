/*
 * An immutable pair of a code number and its subcode; LXDParameterGroup keeps a list of these in
 * Codes.
 */
namespace Lanrovel.Engineering.Lxd.Code
{
    /// <summary>A code of a parameter group.</summary>
    public class LXDCodeRef
    {
        public LXDCodeRef(int number, int subCode)
        {
            this.Number = number;
            this.SubCode = subCode;
        }

        public int Number { get; }

        public int SubCode { get; }
    }
}
