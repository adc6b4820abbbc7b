/*
 * Pairs a 64-bit X position with a 32-bit value, set together by the constructor.
 */
using System;
using System.Runtime.CompilerServices;

namespace GUILib
{
    public struct DataPoint
    {
        public long X;
        public Int32 Value;

        public DataPoint(long X, int Value)
        {
            this.X = X;
            this.Value = Value;
        }
    }
}
