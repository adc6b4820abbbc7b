/*
 * Shared enums for structure validation (status, structure class, complexity, partition quality)
 * and the interface that pulls a file's basic facts out of a found structure.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace NetFSTools
{
#region Misc enums and general structures

	public enum EStructureValidationStatus
	{
		/// <summary>
		/// Ordered so that a larger value means a stronger match.
		/// </summary>
		Valid = 2,
		LooksLike = 1,
		Invalid = 0
	}

	public enum EStructureClass
	{
		PartitionFS,
		FAT12,
		FAT16,
		FAT32,
		FAT_COMMON,
		NTFS,
		FileSignature,
	}

	public enum EStructureComplexity
	{
		Simple,
		Medium,
		Hard
	}

	public enum EPartitionStatus
	{
		Poor,
		Average,
		LooksGood,
		Good,
	}

#endregion

	public interface IFileInformationProvider
	{
		bool GetFileBaseInformation (Segment StructureContainingBuffer, uint StructureOffset, FSScannerContext Context,
			ref bool IsDirectory, ref bool IsDeleted, ref string FileName, ref ulong FileStartAbsoluteAddress,
			ref uint ClusterSize, ref uint SkipBytes, ref int PreferredValidatorIndex);
	}
}
