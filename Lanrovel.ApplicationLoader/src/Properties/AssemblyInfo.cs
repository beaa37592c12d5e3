using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("ApplicationLoader.Tests")]
