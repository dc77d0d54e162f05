/*
 * Holds one shared zero-length array per element type, reused instead of new allocations.
 */
namespace Zalritia.Common.Util
{
    public class EmptyArrays<T>
    {
		static public readonly T[] Instance = new T[0];
    }
}
