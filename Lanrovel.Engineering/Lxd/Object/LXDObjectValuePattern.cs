namespace Lanrovel.Engineering.Lxd.Object
{
    /// <summary>A value (as written, e.g. "0x0002") that an object of devices of a type shows.</summary>
    public class LXDObjectValuePattern
    {
        public LXDObjectValuePattern(int index, int subIndex, string pattern)
        {
            this.Index = index;
            this.SubIndex = subIndex;
            this.Pattern = pattern;
        }

        public int Index { get; }

        public int SubIndex { get; }

        public string Pattern { get; }
    }
}
