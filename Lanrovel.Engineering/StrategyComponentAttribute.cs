using System;

namespace Lanrovel.Engineering
{
    /// <summary>
    /// Marks a device strategy class that <see cref="SystemManager.RegisterStrategyComponents"/>
    /// registers from its assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class StrategyComponentAttribute : Attribute
    {
    }
}
