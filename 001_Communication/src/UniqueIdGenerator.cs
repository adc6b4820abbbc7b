/*
 * Hands out increasing ids under a lock on the type; the first call returns 1.
 */
using System.Runtime.CompilerServices;

namespace Communication
{
    public static class UniqueIdGenerator
    {
        private static long __LastId;

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static long Get()
        {
            __LastId++;
            return __LastId;
        }
    }
}
