namespace Lanrovel.Engineering.Lpk.Manifest
{
    /// <summary>The name of a package.</summary>
    public class PackageName
    {
        public PackageName(string text)
        {
            this.Text = text;
        }

        public string Text { get; }
    }
}
