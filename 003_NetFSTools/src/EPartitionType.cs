/*
 * Names the partition kinds: NTFS, three FAT widths, extended, unknown.
 */
namespace NetFSTools
{
	public enum EPartitionType
	{
		NTFSPartition,
		FAT12Partition,
		FAT16Partition,
		FAT32Partition,
		UNKPartition,
		ExtendedPartition,
	}
}
