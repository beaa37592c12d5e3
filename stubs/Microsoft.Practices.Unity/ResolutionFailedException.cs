// Stand-in for Unity's ResolutionFailedException: thrown by SystemManager when a requested service
// has no registration.
using System;

namespace Microsoft.Practices.Unity
{
    public class ResolutionFailedException : Exception
    {
        public ResolutionFailedException(Type typeRequested)
            : base("Resolution of the dependency failed, type = \"" + typeRequested + "\".")
        {
        }
    }
}
