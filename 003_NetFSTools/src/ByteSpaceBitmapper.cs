/*
 * Reads a byte space bit by bit, eight bits per byte, by caching a window of up to 64 KiB read
 * from it. The class also maps reads on an offset-bounded sub-range onto a larger byte space. A
 * bit lookup first checks whether the bit falls inside the cached window. If it does not, the
 * lookup reloads a window starting at the 4 KiB boundary at or below the bit's byte. FindBitFrom
 * walks window after window until it finds a match or reaches the end. The cached window is reused
 * without re-reading, so InvalidateCache must be called after the underlying data changes.
 */
using System;

namespace NetFSTools
{
    public class LinearSpaceBitmapper: IBitSpace
    {
        ILinearSpace __TargetSpace;
        Segment __BufferedSegment;
        /// <summary>
        /// Both this and __BufferedBits start at zero and are reset to zero, which means nothing is
        /// cached, so the first lookup always loads a window.
        /// </summary>
        UInt64 __LoBufferedBit;
        UInt64 __BufferedBits;

        public LinearSpaceBitmapper(ILinearSpace TargetSpace)
        {
            __TargetSpace = TargetSpace;
            __BufferedSegment = new Segment(64 * 1024);
        }

        public void InvalidateCache()
        {
            __LoBufferedBit = 0;
            __BufferedBits = 0;
        }

        public UInt64 BitCount
        {
            get { return __TargetSpace.Size << 3; }
        }

        /// <summary>
        /// Loads the window holding BitPos. The bit index becomes a byte offset rounded down to 4
        /// KiB, then up to 64 KiB are read, cut short at the end of the space. For BitPos 100000:
        /// 100000 &gt;&gt; 15 is 3, and times 4096 that gives byte 12288 and first bit 98304. In a
        /// 20000-byte space only 7712 bytes (61696 bits) are read.
        /// </summary>
        void __BufferizeBulk(UInt64 BitPos)
        {
            UInt64 StartPos = BitPos >> 15; //div by 32k
            StartPos = StartPos << 12;  //mul by 4k   (8*512) = 4k

            __LoBufferedBit = StartPos << 3;
            UInt32 Size = 64 * 1024; //64k here!
            if (StartPos + Size > __TargetSpace.Size) Size = (UInt32)(__TargetSpace.Size - StartPos);
            __BufferedBits = Size << 3;

            __TargetSpace.ReadData(StartPos, Size, __BufferedSegment);
        }

        #region IBitSpace Members

        /// <summary>
        /// A miss reloads the window, and the new window always contains BitPos. It starts at most
        /// 32767 bits before BitPos and is cut only at the end of the space, which lies past
        /// BitPos.
        /// </summary>
        public bool BitState(ulong BitPos)
        {
            if (BitPos < BitCount)
            {
                if ((BitPos >= __LoBufferedBit) && (BitPos < __LoBufferedBit + __BufferedBits))
                {
                    return __BufferedSegment.BitState(BitPos - __LoBufferedBit);
                }
                else
                {
                    __BufferizeBulk(BitPos);
                    return __BufferedSegment.BitState(BitPos - __LoBufferedBit);
                }
            }
            else
            {
                throw new SpaceAccessViolation(BitPos, 1, BitCount);
            }
        }

        /// <summary>
        /// Stores the absolute position of the first bit equal to Value in Pos, and returns false
        /// once the end of the space is passed. A hit the segment reports at or past __BufferedBits
        /// is ignored, because those buffer bytes were not filled by the last read. After a miss
        /// the search resumes at the window's end, which is 4 KiB aligned, so the next load starts
        /// exactly there.
        /// </summary>
        public bool FindBitFrom(ulong StartPos, bool Value, ref ulong Pos)
        {
            if (StartPos < BitCount)
            {
                while (true)
                {
                    if ((StartPos >= __LoBufferedBit) && (StartPos < __LoBufferedBit + __BufferedBits))
                    {
                        UInt64 RelativePos = 0;
                        //Пытаемся найти бит в пределах буфера
                        if (__BufferedSegment.FindBitFrom(StartPos - __LoBufferedBit, Value, ref RelativePos) && RelativePos < __BufferedBits)
                        {
                            Pos = RelativePos + __LoBufferedBit;
                            return true;
                        }

                        //Переходим в на границу буфера
                        StartPos = __LoBufferedBit + __BufferedBits;
                        if (StartPos >= BitCount) return false;

                        //Создаем буфер
                        __BufferizeBulk(StartPos);
                    }
                    else
                    {
                        //Заполняем буфер
                        __BufferizeBulk(StartPos);
                    }
                }
            }
            else
            {
                throw new SpaceAccessViolation(StartPos, 1, BitCount);
            }
        }

        public void SetBitState(ulong BitPos, bool BitState)
        {
            throw new Exception("Not implemented");
        }

        #endregion
    }


    public class LinearSubSpace: ILinearSpace
    {
        private ILinearSpace __Space;
        private UInt64 __Offset;
        private UInt64 __Size;

        public LinearSubSpace(ILinearSpace Space, UInt64 Offset, UInt64 Size)
        {
            __Space = Space;
            __Offset = Offset;
            __Size = Size;
            // A sub-range running past the end of the parent space is rejected here, so reads only
            // need checking against this view's own Size.
            if (__Offset + __Size > Space.Size)
                throw new SpaceException(
                    String.Format(
                        "Subspace [{0}:{1}) is invalid in space: [{2}:{3})", 
                        Offset, 
                        Size, 
                        0, 
                        __Space.Size));
        }

        #region IByteSpace Members

        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartPos, Size, Destination);
            __Space.ReadData(StartPos + __Offset, Size, Destination);
        }

        public ulong Size
        {
            get { return __Size; }
        }

        #endregion
    }
}
