// Lets the plugin call internal members of the game's own assemblies (Assembly-CSharp here).
[assembly: System.Runtime.CompilerServices.IgnoresAccessChecksTo("Assembly-CSharp")]
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Matched by name alone, so the constructor stores nothing.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
