/*
 * Wraps a block of unmanaged memory together with its size, and checks every offset against that
 * size before it reads or writes. A segment allocates and zeroes its own memory, or is a view into
 * a parent, or wraps a pointer it was given. The finalizer frees only the memory the segment
 * allocated itself. Copies and bit access all work on the raw pointer, and offsets are cast to int
 * for pointer arithmetic.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    /// <summary>
    /// Unmanaged memory buffer. A view made from a parent segment shares the parent's memory; a
    /// segment made from a pointer wraps memory it does not own. Bits are numbered from the lowest
    /// bit of the first byte.
    /// </summary>
    public class Segment : ILinearSpace, IBitSpace, ICloneable
    {
        IntPtr __Data;
        uint __Size;
        bool __Owned;
        Segment __Parent;

        public Segment(int Size) : this((uint)Size)
        {
        }

        public Segment(uint Size)
        {
            // At least one byte is allocated, so even a size-0 segment holds a real block.
            __Data = Marshal.AllocHGlobal((int)Math.Max(Size, 1));
            __Size = Size;
            __Owned = true;
            FillZero();
        }

        public Segment(Segment Parent, uint Offset) : this(Parent, Offset, Parent.Size - Offset)
        {
        }

        public Segment(Segment Parent, uint Offset, uint Size)
        {
            // The sum is taken as ulong so it cannot wrap around. For example, an offset of
            // 0xFFFFFFF0 with a size of 0x20 is caught here instead of passing as a small number.
            if ((ulong)Offset + Size > Parent.Size)
                throw new SpaceAccessViolation(Offset, Size, Parent.Size);
            __Data = IntPtr.Add(Parent.Data, (int)Offset);
            __Size = Size;
            // The reference keeps the parent reachable, so the parent's finalizer cannot free the
            // shared memory while this view still exists.
            __Parent = Parent;
        }

        /// <summary>
        /// __Owned stays false, so the finalizer never frees the wrapped pointer.
        /// </summary>
        public Segment(IntPtr Data, uint Size)
        {
            __Data = Data;
            __Size = Size;
        }

        ~Segment()
        {
            if (__Owned)
                Marshal.FreeHGlobal(__Data);
        }

        public IntPtr Data
        {
            get { return __Data; }
        }

        public uint Size
        {
            get { return __Size; }
        }

        ulong ILinearSpace.Size
        {
            get { return __Size; }
        }

        unsafe void __Copy(IntPtr Source, IntPtr Destination, uint Count)
        {
            Buffer.MemoryCopy(Source.ToPointer(), Destination.ToPointer(), Count, Count);
        }

        void __Check(ulong Offset, ulong Count)
        {
            // The sum is ulong, so a large offset plus a count cannot wrap past the check.
            if (Offset + Count > __Size)
                throw new SpaceAccessViolation(Offset, Count, __Size);
        }

        public void FillFrom(Segment Source, uint SourceOffset, uint DestinationOffset, uint Count)
        {
            Source.__Check(SourceOffset, Count);
            __Check(DestinationOffset, Count);
            // Both ranges are checked before the copy, so a failed check leaves the destination
            // unchanged.
            __Copy(IntPtr.Add(Source.Data, (int)SourceOffset), IntPtr.Add(__Data, (int)DestinationOffset), Count);
        }

        public void FillZero()
        {
            FillZero(0, __Size);
        }

        public void FillZero(uint Offset, uint Count)
        {
            __Check(Offset, Count);
            for (uint i = 0; i < Count; i++)
                Marshal.WriteByte(__Data, (int)(Offset + i), 0);
        }

        public void ReadData(uint Offset, uint Count, byte[] Destination)
        {
            __Check(Offset, Count);
            Marshal.Copy(IntPtr.Add(__Data, (int)Offset), Destination, 0, (int)Count);
        }

        public void ReadData(ulong StartPos, uint Size, Segment Destination)
        {
            // AssertParameters does the range check for this overload, and the copy goes to the
            // start of Destination.
            SpaceException.AssertParameters(this, StartPos, Size, Destination);
            __Copy(IntPtr.Add(__Data, (int)StartPos), Destination.Data, Size);
        }

        public object Clone()
        {
            Segment Copy = new Segment(__Size);
            __Copy(__Data, Copy.Data, __Size);
            return Copy;
        }

        public bool IsMemEqual(Segment Other)
        {
            if (Other.Size != __Size)
                return false;
            // The bytes are compared one by one, and the loop stops at the first difference.
            for (int i = 0; i < __Size; i++)
                if (Marshal.ReadByte(__Data, i) != Marshal.ReadByte(Other.Data, i))
                    return false;
            return true;
        }

        public ulong BitCount
        {
            get { return (ulong)__Size << 3; }
        }

        public bool BitState(ulong BitPos)
        {
            __Check(BitPos >> 3, 1);
            // BitPos 10 is bit 2 of byte 1, so the mask is 0x04.
            return (Marshal.ReadByte(__Data, (int)(BitPos >> 3)) & (1 << (int)(BitPos & 7))) != 0;
        }

        public void SetBitState(ulong BitPos, bool BitState)
        {
            __Check(BitPos >> 3, 1);
            byte B = Marshal.ReadByte(__Data, (int)(BitPos >> 3));
            byte Mask = (byte)(1 << (int)(BitPos & 7));
            // Only the chosen bit changes; the other seven bits of the byte are written back as
            // they were read.
            Marshal.WriteByte(__Data, (int)(BitPos >> 3), BitState ? (byte)(B | Mask) : (byte)(B & ~Mask));
        }

        public bool FindBitFrom(ulong StartPos, bool Value, ref ulong Pos)
        {
            // The scan is linear from StartPos to the last bit. When no bit matches, Pos is left
            // unchanged and the method returns false.
            for (ulong i = StartPos; i < BitCount; i++)
            {
                if (BitState(i) == Value)
                {
                    Pos = i;
                    return true;
                }
            }
            return false;
        }
    }
}
