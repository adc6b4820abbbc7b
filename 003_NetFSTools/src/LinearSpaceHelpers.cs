/*
 * Reads from a linear space into a managed byte array by pinning the array and wrapping its
 * address in a Segment for a single read; the array must not be empty.
 */
using System;

namespace NetFSTools
{
public static class LinearSpaceHelpers
{

	public const UInt64				LINEAR_SIZE_NO_LIMIT			= UInt64.MaxValue;

	//------------------------------------------------------------------

	public static void ReadData(	ILinearSpace	space,
									UInt64			StartPos,
									UInt32			Size,
									Byte[]			Destination)
	{
		unsafe
		{
			fixed (Byte* ptr = &Destination[0])
			{
				Segment		s = new Segment(new IntPtr(ptr), (UInt32)Destination.Length);

				try
				{
					space.ReadData(StartPos, Size, s);
				}
				finally
				{
					// Keeps the finalizer of this wrapping Segment from running.
					GC.SuppressFinalize(s);
				}
			}
		}
	}

}; // end of class LinearSpaceHelpers
}; // end of namespace NetFSTools
