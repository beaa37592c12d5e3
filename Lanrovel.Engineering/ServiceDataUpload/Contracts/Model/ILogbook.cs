namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.Model
{
    /// <summary>The error logbook of a device, as a logbook strategy read it.</summary>
    public interface ILogbook
    {
        /// <summary>The columns, in the order of each entry's <see cref="ILogbookItem.Values"/>.</summary>
        ReadOnlyCollection<LogbookColumn> Columns { get; }

        System.Collections.ObjectModel.ReadOnlyCollection<ILogbookItem> Items { get; }
    }
}
