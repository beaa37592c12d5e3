namespace Lanrovel.Engineering.ServiceDataUpload.Contracts.Model
{
    /// <summary>A column of a logbook: its name and the header shown for it.</summary>
    public class LogbookColumn
    {
        public LogbookColumn(string name, string header)
        {
            this.Name = name;
            this.Header = header;
        }

        public string Name { get; }

        public string Header { get; }
    }
}
