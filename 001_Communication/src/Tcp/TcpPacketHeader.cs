namespace Communication.Tcp {

    /// <summary>
    /// Wire header: a 4-byte length followed by a 1-byte check value, 5 bytes in total. Despite the
    /// name, Crc32 holds only one byte.
    /// </summary>
    public struct TcpPacketHeader {
        public TcpPacketHeader(int length, byte crc32) {
            __Length = length;
            __Crc32 = crc32;
        }

        static readonly int __Size = 5; // INT32bit(4byte) + Crc 8bit(1byte) = 5byte

        /// <summary>
        /// Gets empty data packet header
        /// </summary>
        public static TcpPacketHeader Empty { get { return __Empty; } }
        /// <summary>
        /// The default struct has zero length and zero check byte.
        /// </summary>
        static readonly TcpPacketHeader __Empty = new TcpPacketHeader();

        /// <summary>
        /// Gets size of header in bytes
        /// </summary>
        public static int Size { get { return __Size; } }


        int __Length;

        public int Length {
            get { return __Length; }
            set { __Length = value; }
        }

        byte __Crc32;

        public byte Crc32 {
            get { return __Crc32; }
            set { __Crc32 = value; }
        }

        /// <summary>
        /// Determine whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">Object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false</returns>
        public override bool Equals(object obj) {
            if (obj == null)
                return false;

            if (obj.GetType() != this.GetType())
                return false;

            TcpPacketHeader dphObj = (TcpPacketHeader)obj;
            return (__Length == dphObj.Length && __Crc32 == dphObj.Crc32);
        }
    }
}
