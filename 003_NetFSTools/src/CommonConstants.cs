/*
 * Shared defaults and marker values: UInt64.MaxValue marks an unknown MFT reference or size, and 0
 * marks an unknown cluster size.
 */
using System;

namespace NetFSTools
{
	public static class CommonConstants
	{

		/// <summary>
		/// Keeps the low 48 bits of an MFT reference.
		/// </summary>
		public	static UInt64			NTFS_MFT_REF_MASK				= (UInt64)0xffffffffffff;
		public	static UInt64			NTFS_MFT_REF_UNKNOWN			= UInt64.MaxValue;
		public	static UInt64			UNKNOWN_SIZE					= UInt64.MaxValue;
		public	static UInt32			CLUSTER_SIZE_UNKNOWN			= 0;
		public	static UInt32			NTFS_DEFAULT_MFT_ENTRY_SIZE		= 1024;
		public	static UInt32			NTFS_DEFAULT_CLUSTER_SIZE		= 0x1000;
		public	static byte				NTFS_DEFAULT_COMPRESSION_UNIT	= 4;

	}; // end of class CommonConstants

}; // end of namespace NetFSTools
