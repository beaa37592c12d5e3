using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("FirmwareLoader.Tests")]
[assembly: InternalsVisibleTo("FirmwareServerDownload.Tests")]
