using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("MaintenanceTool.Tests")]
