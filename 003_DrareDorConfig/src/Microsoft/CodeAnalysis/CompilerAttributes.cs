#if !NETCOREAPP3_0 && !NET5_0 && !NETSTANDARD2_1
// ReSharper disable once CheckNamespace

using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute { }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public RefSafetyRulesAttribute(int version) => Version = version;
        public readonly int Version;
    }
}
#endif
