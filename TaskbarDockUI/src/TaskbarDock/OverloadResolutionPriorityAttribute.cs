namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler's overload priority marker, which net48 does not ship; Utils.QuickTimer uses it so
    /// that a parameterless anonymous method, which fits all three of its overloads, picks one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal sealed class OverloadResolutionPriorityAttribute : Attribute
    {
        public OverloadResolutionPriorityAttribute(int priority) { Priority = priority; }
        public int Priority { get; }
    }
}
