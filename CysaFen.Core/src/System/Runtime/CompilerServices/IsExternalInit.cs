/*
 * Supplies the marker type that init-only setters, generated by the positional records here,
 * require on older frameworks.
 */
#nullable enable
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit {}
}
