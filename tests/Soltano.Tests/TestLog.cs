using System;
using System.IO;
using Soltano.Logger;

namespace Soltano.Tests
{
    /// <summary> The log the tests hand to the parts: a real file log under a temporary ProgramData. </summary>
    internal static class TestLog
    {
        internal static readonly string ProgramData = Path.Combine(Path.GetTempPath(), "soltano-tests");
        internal static readonly Logging Log = Create();

        private static Logging Create()
        {
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            return new Logging("Soltano.Tests");
        }
    }
}
