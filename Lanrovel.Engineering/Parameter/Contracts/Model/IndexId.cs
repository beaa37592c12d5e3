using System.Globalization;

namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>A parameter given by its object index and subindex.</summary>
    public class IndexId : ParameterId
    {
        public IndexId(int index, int subIndex)
            : base(index, subIndex)
        {
        }

        public override string IdString => string.Format(CultureInfo.InvariantCulture, "I{0:X4}:{1}", this.Index, this.SubIndex);
    }
}
