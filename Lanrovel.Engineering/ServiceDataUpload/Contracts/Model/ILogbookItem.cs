namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.Model
{
    using System.Collections.ObjectModel;

    /// <summary>One entry of a device's error logbook.</summary>
    public interface ILogbookItem
    {
        /// <summary>The entry's texts, one for each column of its logbook.</summary>
        ReadOnlyCollection<string> Values { get; }

        /// <summary>The text of the entry's error.</summary>
        string Text { get; }

        uint? ErrorCode { get; }

        string GetValue(string columnName);
    }
}
