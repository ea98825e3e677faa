/*
 * net48 has MaybeNullAttribute only as an internal type; this internal copy lets the SDK's
 * nullability annotations compile.
 */
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue)]
    internal sealed class MaybeNullAttribute : Attribute
    {
    }
}
