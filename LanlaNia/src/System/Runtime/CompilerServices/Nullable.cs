/*
 * Declares three internal attribute types in System.Runtime.CompilerServices that only hold data:
 * nullable annotation bytes for members and parameters, a single nullable context byte for types
 * and methods, and a ref safety rules version for the module. Each may appear at most once per
 * target and is not inherited.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event | AttributeTargets.Field | AttributeTargets.GenericParameter | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte value)
        {
            // A single byte is wrapped in a one-element array so readers always see NullableFlags
            // as an array.
            NullableFlags = new[] { value };
        }

        public NullableAttribute(byte[] value)
        {
            // The array is stored as given, not copied.
            NullableFlags = value;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Method | AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte value)
        {
            Flag = value;
        }
    }

    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(int version)
        {
            // The version number is kept as given in a readonly field.
            Version = version;
        }

        public readonly int Version;
    }
}
