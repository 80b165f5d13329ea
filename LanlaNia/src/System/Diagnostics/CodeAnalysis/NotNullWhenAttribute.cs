#if NETSTANDARD2_0 || NETCOREAPP3_1_OR_GREATER
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        private readonly bool ReturnValue;

        public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;
    }
}
#endif
