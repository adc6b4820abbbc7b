/*
 * Parses NTFS INDX index blocks held in Segments. The constructor checks the header and applies
 * the update-sequence fixups in place. EnumEntries then walks the entries after the index header.
 * NTFSIndexBlockAttr maps an attribute's extents onto the volume and reads it one block at a time,
 * yielding blocks and their entries lazily.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace NetFSTools
{
public class NTFSIndexBlock
{
	private	Segment		__Segment;

	//------------------------------------------------------------------

	public NTFSIndexBlock(Segment XSeg, UInt32 SectorSize, bool CloneSegment)
	{
		// Without cloning, the fixups below overwrite the caller's segment.
		if (CloneSegment)
			__Segment = (Segment)XSeg.Clone();
		else
			__Segment = XSeg;

		// Requires a power of two: 512 & 511 is 0, while 500 & 499 is not.
		if ((SectorSize & (SectorSize-1)) != 0)
			throw new NTFSException("Invalid sector size for index block: " + SectorSize);

		// The block must hold at least one sector and the 24-byte record header plus the 16-byte
		// index header.
		if (__Segment.Size < SectorSize || __Segment.Size < ((UInt64)24)+16)
			throw new NTFSException("Invalid index block segment size: " + __Segment.Size);

		if ((__Segment.Size % SectorSize) != 0)
			throw new NTFSException("Index block buffer size misalignment: " + __Segment.Size);

		if (Magic != NTFS_RECORD_TYPES.magic_INDX)
			throw new NTFSException("Invalid indexblock magic number");

		if (UsaCount == 0 || UsaOfs + (UsaCount*2) > (int)__Segment.Size)
			throw new NTFSException("Index block usa not in buffer");

		if ((EntriesOffset & (8-1)) != 0)
			throw new NTFSException("Index block entries misalignment");

		// Checks that the last two bytes of each sector equal the first update-sequence value,
		// then restores them from the later array entries; a 4096-byte block of 512-byte sectors
		// has 9 entries and fixes offsets 510, 1022 and so on up to 4094.
		UInt32		index		= SectorSize;

		UInt32		usaPos, usaCount = UsaCount, size = (UInt32)__Segment.Size, usaOffset = UsaOfs;

		Int16		uso_good = Marshal.ReadInt16(__Segment.Data, (int)usaOffset);

		for (usaPos = 1; usaPos < usaCount && index <= size; usaPos++, index += SectorSize)
		{
			Int16 uso_pos = Marshal.ReadInt16(__Segment.Data, (int)index-2);

			if (uso_pos != uso_good)
				throw new NTFSException("Index block: USN validation failed");

			Int16	uso_val = Marshal.ReadInt16(__Segment.Data, (int)usaOffset + ((int)usaPos*2));

			Marshal.WriteInt16(__Segment.Data, (int)index-2, uso_val);
		};
	}

	//------------------------------------------------------------------

	public IEnumerable<NTFSIndexEntry> EnumEntries()
	{
		// EntriesOffset counts from the index header, which starts at byte 24.
		UInt64		pos		= (UInt64)EntriesOffset + 24;

		while (pos + 16 < __Segment.Size)
		{
			// The entry flags sit 12 bytes into each entry; the end-marked entry is not yielded.
			INDEX_ENTRY_FLAGS	F = (INDEX_ENTRY_FLAGS)Marshal.ReadInt16(__Segment.Data, (int)pos + 12);

			if ((F & INDEX_ENTRY_FLAGS.INDEX_ENTRY_END) == INDEX_ENTRY_FLAGS.INDEX_ENTRY_END)
				break;

			NTFSIndexEntry	E = new NTFSIndexEntry(__Segment, (UInt32)pos);

			if (pos + E.Length > __Segment.Size)
				break; // entry does not fit into the block

			yield return E;
			
			// A zero-length entry is yielded once before the loop stops.
			pos += E.Length;

			if (E.Length == 0)
				break; // prevent cycling
		}
	}
		
	//------------------------------------------------------------------

	public NTFS_RECORD_TYPES Magic
	{get {return (NTFS_RECORD_TYPES)Marshal.ReadInt64(__Segment.Data, 0);}}

	/// <summary>
	/// Header fields are read at fixed byte offsets; offsets 24 to 36 belong to the index header.
	/// </summary>
	public UInt16 UsaOfs
	{get {return (UInt16)Marshal.ReadInt16(__Segment.Data, 4);}}

	public UInt16 UsaCount
	{get {return (UInt16)Marshal.ReadInt16(__Segment.Data, 6);}}

	public UInt64 Lsn
	{get {return (UInt64)Marshal.ReadInt64(__Segment.Data, 8);}}

	public UInt64 IndexBlockVCN
	{get {return (UInt64)Marshal.ReadInt64(__Segment.Data, 16);}}

	public UInt32 EntriesOffset
	{get {return (UInt32)Marshal.ReadInt32(__Segment.Data, 24);}}

	public UInt32 IndexLength
	{get {return (UInt32)Marshal.ReadInt32(__Segment.Data, 28);}}

	public UInt32 AllocatedSize
	{get {return (UInt32)Marshal.ReadInt32(__Segment.Data, 32);}}

	public INDEX_HEADER_FLAGS Flags
	{get {return (INDEX_HEADER_FLAGS)Marshal.ReadByte(__Segment.Data, 36);}}

};
// end of class NTFSIndexBlock

public class NTFSIndexBlockAttr
{
	private	NTFSNonResidentTransport		__Transport;

	//------------------------------------------------------------------

	public NTFSIndexBlockAttr(NTFSNonResidentTransport trransport)
	{
		__Transport = trransport;
	}

	//------------------------------------------------------------------

	public IEnumerable<NTFSIndexBlock> EnumIndexBlocks(IClusterSpace VolumeSpace, UInt32 IndexBlockSize, UInt32 SectorSize)
	{
		// Maps the attribute's extents onto the volume and reads them as one byte range, one
		// IndexBlockSize chunk at a time.
		MappedClusterSpace					S = new MappedClusterSpace(VolumeSpace, ExtentList);
		ClusterLinearizer					L = new ClusterLinearizer(S);

		UInt64								pos	= 0;

		while (pos < L.Size)
		{
			Segment			Seg = new Segment(IndexBlockSize);
			
			L.ReadData(pos, IndexBlockSize, Seg);
						
			// Each block reads into a fresh Segment, so no clone is needed; a block that fails the
			// checks throws and ends the enumeration.
			NTFSIndexBlock	blk = new NTFSIndexBlock(Seg, SectorSize, false);

			yield return blk;

			pos		+= IndexBlockSize;
		};
	}

	//------------------------------------------------------------------

	public IEnumerable<NTFSIndexEntry> EnumEntries(IClusterSpace VolumeSpace, UInt32 IndexBlockSize, UInt32 SectorSize)
	{
		// Flattens the entries of all blocks in read order.
		foreach (NTFSIndexBlock ib in EnumIndexBlocks(VolumeSpace, IndexBlockSize, SectorSize))
			foreach (NTFSIndexEntry ie in ib.EnumEntries())
				yield return ie;
	}

	//------------------------------------------------------------------


	public	string					Name
	{get {return __Transport.Name;}}

	public	ExtentList				ExtentList
	{get {return __Transport.Extents;}}

	public	NTFSNonResidentTransport Transport
	{get {return __Transport;}}

}; // end of class NTFSIndexBlockAttr


}; // end of namespace NetFSTools
