using System.Globalization;

namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>
    /// A parameter given by its code and subcode; code C sits at object index 0x5FFF − C, with the
    /// subcode as subindex, as the LD2 adapter maps codes.
    /// </summary>
    public class CodeId : ParameterId
    {
        public CodeId(int code)
            : this(code, 0)
        {
        }

        public CodeId(int code, int subCode)
            : base(0x5FFF - code, subCode)
        {
        }

        public int Code => 0x5FFF - this.Index;

        public int SubCode => this.SubIndex;

        public override string IdString => string.Format(CultureInfo.InvariantCulture, "C{0:D5}/{1}", this.Code, this.SubCode);
    }
}
