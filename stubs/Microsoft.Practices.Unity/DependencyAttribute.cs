// Stand-in for Unity's DependencyAttribute: marks a property that SystemManager.InjectServices fills
// with the registered service of the property's type.
using System;

namespace Microsoft.Practices.Unity
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class DependencyAttribute : Attribute
    {
    }
}
