/*
 * Carries a received byte buffer to event handlers; the constructor rejects null, so ByteData is
 * never null.
 */
using System;

namespace Communication {

    internal sealed class DataReceivedEventArgs : EventArgs {
        private readonly byte[] __ByteData;

        internal DataReceivedEventArgs(byte[] byteData) {

            if (byteData == null) throw new ArgumentNullException("byteData");

            __ByteData = byteData;
        }

        public byte[] ByteData { get { return __ByteData; } }
    }
}
