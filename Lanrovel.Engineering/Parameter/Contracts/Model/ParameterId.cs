namespace Lanrovel.Engineering.Parameter.Contracts.Model
{
    /// <summary>
    /// The address of a device parameter: an object index and subindex. Two ids are equal when they
    /// address the same index and subindex, whether given by index or by code.
    /// </summary>
    public abstract class ParameterId
    {
        protected ParameterId(int index, int subIndex)
        {
            this.Index = index;
            this.SubIndex = subIndex;
        }

        public int Index { get; }

        public int SubIndex { get; }

        /// <summary>The id as it is written, e.g. "I5905:10" or "C00002/19".</summary>
        public abstract string IdString { get; }

        public static bool operator ==(ParameterId left, ParameterId right)
        {
            return ReferenceEquals(left, right) || (!ReferenceEquals(left, null) && left.Equals(right));
        }

        public static bool operator !=(ParameterId left, ParameterId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is ParameterId other && other.Index == this.Index && other.SubIndex == this.SubIndex;
        }

        public override int GetHashCode()
        {
            return (this.Index << 8) ^ this.SubIndex;
        }

        public override string ToString()
        {
            return this.IdString;
        }
    }
}
