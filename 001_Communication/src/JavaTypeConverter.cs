/*
 * Narrows boxed numeric values to unsigned .NET types by converting them to a wider signed type
 * and then casting.
 */
using System;
namespace Communication {
    public static class JavaTypeConverter {

        public static UInt32 ToUInt(object value) {
            if (value == null) throw new ArgumentNullException("value");

            // Convert.ToInt64 throws for values it cannot convert; the cast then keeps the low 32
            // bits, so -1 gives 4294967295 in an unchecked context.
            UInt32 result = (UInt32)(Convert.ToInt64(value));

            return result;
        }

        public static UInt16 ToUShort(object value) {
            if (value == null) throw new ArgumentNullException("value");

            // Values outside the Int32 range throw inside Convert; -1 becomes 65535 after the
            // cast.
            UInt16 result = (UInt16)(Convert.ToInt32(value));

            return result;
        }

        public static byte ToByte(object value) {
            if (value == null) throw new ArgumentNullException("value");

            // For example, -1 becomes 255, while values outside the Int16 range, such as 40000,
            // throw OverflowException.
            return (byte)(Convert.ToInt16(value));
        }

        public static byte[] ToBytes(byte[] value) {
            if (value == null) throw new ArgumentNullException("value");
            // Converts the array in place and returns the same array instance.
            for (int i = 0; i < value.Length; i++)
                value[i] = JavaTypeConverter.ToByte(value[i]);
            return value;
        }
    }
}
