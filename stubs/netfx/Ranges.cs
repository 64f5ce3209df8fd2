// net48 backport: RuntimeHelpers.GetSubArray, which the compiler calls for array ranges
// (a[..n], a[n..]). Not product code.
namespace System.Runtime.CompilerServices;

[Microsoft.CodeAnalysis.Embedded]
internal static class RuntimeHelpers
{
    public static T[] GetSubArray<T>(T[] array, Range range)
    {
        var (offset, length) = range.GetOffsetAndLength(array.Length);
        var result = new T[length];
        Array.Copy(array, offset, result, 0, length);
        return result;
    }
}
