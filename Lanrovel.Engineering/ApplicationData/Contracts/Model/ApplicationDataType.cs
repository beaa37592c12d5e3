namespace Lanrovel.Engineering.ApplicationData.Contracts.Model
{
    /// <summary>The kind of an application data file: one of <see cref="ApplicationIndexes"/>, and the kind it is handled as.</summary>
    public class ApplicationDataType
    {
        public ApplicationDataType(int index, int internalIndex)
        {
            this.Index = index;
            this.InternalIndex = internalIndex;
        }

        public int Index { get; }

        public int InternalIndex { get; }

        /// <summary>The value the file states for the index; null where it states none (or there is no file).</summary>
        public static string GetSingleApplicationDataIndexValue(IApplicationDataFile applicationDataFile, ApplicationDataIndex index)
        {
            return applicationDataFile?.IndexValues != null && applicationDataFile.IndexValues.TryGetValue(index, out string value) ? value : null;
        }
    }
}
