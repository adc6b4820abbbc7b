/*
 * Recognises FAT12, FAT16 and FAT32 boot sectors in a sector buffer. The shared base Validate
 * checks the 0xAA55 signature, reads the BIOS parameter block, derives the number of data clusters
 * into FATClusters and answers LooksLike. Each subclass calls it first and then picks its variant
 * from the cluster count. FAT16 and FAT32 also require the extended boot signature byte 0x29.
 * FATClusters is per-instance state written by one call and read straight after it, so concurrent
 * calls on one instance would share it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace NetFSTools
{
	public abstract class FATBootSectorValidator : FSStructureValidator
	{
		/// <summary>
		/// Data-cluster count from the most recent base Validate that got past its early checks; it
		/// keeps an older value when the base returns Invalid.
		/// </summary>
		protected uint FATClusters = 0;

		public override EStructureClass Class
		{
			get
			{
				return EStructureClass.PartitionFS;
			}
		}

		public override EStructureComplexity Complexity
		{
			get
			{
				return EStructureComplexity.Hard;
			}
		}

		public override EStructureValidationStatus Validate( Segment Data, FSScannerContext Context, ref uint TagValue )
		{
			{
				// The little-endian bytes 0x55 0xAA read back as 0xAA55; the cast to ushort stops
				// the signed short from sign-extending.
				if ((ushort)Marshal.ReadInt16( Data.Data, 0x1FE ) != 0xAA55)
					return EStructureValidationStatus.Invalid;

				// Number of FAT 
				byte numberOfFAT = Marshal.ReadByte( Data.Data, 0x10 );

				if (numberOfFAT == 0)
					return EStructureValidationStatus.Invalid;

				// Bytes per sector
				uint bytesPerSector = (ushort)Marshal.ReadInt16( Data.Data, 0x0B );

				// Sectors per cluster
				byte sectorsPerCluster = Marshal.ReadByte( Data.Data, 0x0D );

				// A byte of sectors per cluster can reach 255, so 512 * 255 = 130560 is rejected
				// below while 512 * 128 = 65536 passes.
				uint bytesPerCluster = (uint)(bytesPerSector * sectorsPerCluster);

				// The zero checks must come before the division by bytesPerSector below and before
				// the division by sectorsPerCluster at the end.
				if ((bytesPerCluster > 65536) || (bytesPerSector == 0) || (sectorsPerCluster == 0))
					return EStructureValidationStatus.Invalid;

				uint rootDirEntries = (ushort)Marshal.ReadInt16( Data.Data, 0x11 );
				// Rounds up to whole sectors: 224 entries * 32 = 7168 bytes, which is 14 sectors
				// of 512. FAT32 stores 0 entries and gets 0.
				uint rootDirSectors = ((rootDirEntries * 32) + bytesPerSector - 1) / bytesPerSector;

				// Reserved sectors
				uint reservedSectors = (ushort)Marshal.ReadInt16( Data.Data, 0x0E );

				// Sectors per FAT 
				uint spFAT16 = (ushort)Marshal.ReadInt16( Data.Data, 0x16 );

				// A zero 16-bit count marks the FAT32 layout, which keeps a 32-bit count at 0x24.
				if (spFAT16 == 0)
				{
					// Sectors per FAT
					spFAT16 = (uint)Marshal.ReadInt32( Data.Data, 0x24 );
				}

				// Total sectors 
				uint totalSectors = (ushort)Marshal.ReadInt16( Data.Data, 0x13 );

				// A zero 16-bit total means the count did not fit and sits in the 32-bit field.
				if (totalSectors == 0)
				{
					// Total sectors
					totalSectors = (uint)Marshal.ReadInt32( Data.Data, 0x20 );
				}

				// For a 1.44 MB floppy: 2880 - (1 + 2 * 9) - 14 = 2847 data sectors. With 1 sector
				// per cluster that is 2847 clusters, which is FAT12.
				uint dataSectors = totalSectors - (reservedSectors + (numberOfFAT * spFAT16)) - rootDirSectors;
				FATClusters = dataSectors / sectorsPerCluster;
			}

			return EStructureValidationStatus.LooksLike;
		}
	}

	[Serializable()]
	public class FAT12BootSectorValidator : FATBootSectorValidator
	{
		public FAT12BootSectorValidator() {}
		public FAT12BootSectorValidator ( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context ) {}

		public override EStructureValidationStatus Validate( Segment Data, FSScannerContext Context, ref uint TagValue )
		{
			var status = base.Validate( Data, Context, ref TagValue );

			if (status == EStructureValidationStatus.LooksLike && FATClusters > 0)
			{
				// Only this variant answers Valid rather than LooksLike, and a zero count is
				// excluded above.
				if (FATClusters < 4085)
					return EStructureValidationStatus.Valid;
			}
            
            return EStructureValidationStatus.Invalid;
        }
	}

	[Serializable()]
	public class FAT16BootSectorValidator : FATBootSectorValidator
	{
		public FAT16BootSectorValidator() {}
		public FAT16BootSectorValidator ( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context ) {}

		public override EStructureValidationStatus Validate( Segment Data, FSScannerContext Context, ref uint TagValue )
		{
			{
				var status = base.Validate( Data, Context, ref TagValue );

				if (status == EStructureValidationStatus.LooksLike)
				{
					// FAT16 covers 4085 to 65524 clusters.
					if (FATClusters >= 4085 && FATClusters < 65525)
					{
						// Offset 0x26 is the extended boot signature in the FAT12/16 parameter
						// block.
						if (Marshal.ReadByte(Data.Data, 0x26) == 0x29)
						{
							return EStructureValidationStatus.LooksLike;
						}
					}
				}
			}
            
            return EStructureValidationStatus.Invalid;
        }
	}

	[Serializable()]
	public class FAT32BootSectorValidator : FATBootSectorValidator
	{
		public FAT32BootSectorValidator() {}
		public FAT32BootSectorValidator ( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context ) {}

		public override EStructureValidationStatus Validate( Segment Data, FSScannerContext Context, ref uint TagValue )
		{
			{
				var status = base.Validate( Data, Context, ref TagValue );

				if (status == EStructureValidationStatus.LooksLike)
				{
					if (FATClusters >= 65525)
					{
						// FAT32's longer parameter block moves the extended boot signature to
						// offset 66 (0x42).
						if (Marshal.ReadByte( Data.Data, 66 ) == 0x29)
						{
							return EStructureValidationStatus.LooksLike;
						}
					}
				}
			}
            
            return EStructureValidationStatus.Invalid;
        }
	}
}// namespace NetFSTools
