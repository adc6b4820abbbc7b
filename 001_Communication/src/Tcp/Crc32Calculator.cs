/*
 * Computes the reflected CRC-32 with polynomial 0xEDB88320. A 256-entry lookup table is built once
 * in the static constructor, so each Process call only does one table lookup per byte.
 */
using System;
using System.Diagnostics;

namespace Communication.Tcp
{
    public static class Crc32Calculator
    {
        private const UInt32 TABLE_POLYNOM = 0xEDB88320u;
        private static readonly UInt32[] __Table;

        private const UInt32 CRC_SEED = UInt32.MaxValue;

        /// <summary>
        /// Each entry is its byte index after eight shift-and-XOR steps, where a 1 in the low bit
        /// adds the polynomial. Entry 0 stays 0.
        /// </summary>
        static Crc32Calculator()
        {
            __Table = new UInt32[256];

            for (int i = 0; i < __Table.Length; i++)
            {
                UInt32 currentResultValue = (UInt32)i;

                for (Int32 bit = 8; bit > 0; bit--)
                {
                    if ((currentResultValue & 1) == 1)
                    {
                        currentResultValue = (currentResultValue >> 1) ^ TABLE_POLYNOM;
                    }
                    else
                    {
                        currentResultValue >>= 1;
                    }
                }

                __Table[i] = currentResultValue;
            }
        }

        public static UInt32 Process(Byte[] buffer)
        {
            return Process(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Starts from all ones and inverts the result at the end. A startIndex equal to
        /// buffer.Length is allowed with length 0, and an empty range returns 0xFFFFFFFF ^
        /// 0xFFFFFFFF = 0.
        /// </summary>
        public static uint Process(byte[] buffer, Int32 startIndex, Int32 length)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (startIndex < 0 || startIndex > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (length < 0 || startIndex + length > buffer.Length)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            UInt32 result = 0;

            result ^= CRC_SEED;

            for (Int32 counter = startIndex; counter < startIndex + length; counter++)
            {
                // The low byte of the running value XORed with the input byte selects a table
                // entry. That entry is XORed with the running value shifted right by 8.
                result = (UInt32)(__Table[((byte)((result) ^ buffer[counter])) & 0xFF] ^ ((result) >> 8));
            }

            result ^= CRC_SEED;

            return result;
        }

        public static Byte ProcessSimpleSum(Byte[] buffer)
        {
            return 1;
        }
    }
}
