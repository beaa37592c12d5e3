using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("FirmwareLoader.Tests")]
