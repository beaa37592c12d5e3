using System;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// Marks a class as a service implementation that SystemManager creates.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ComponentAttribute : Attribute
    {
    }
}
