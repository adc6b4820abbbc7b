/*
 * Opens an NTFS volume from a partition's cluster space and exposes it through IFileSystem. The
 * constructor reads partition cluster 0 as the boot sector, regroups the partition into NTFS-sized
 * clusters with ClusterMultiplier, then builds the MFT, the root directory and the bitmap, in that
 * order, because the root is read from the MFT through the regrouped space. Descriptors are MFT
 * record numbers boxed as ulong, and each descriptor method unboxes one and reads the matching MFT
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    /// <summary>
    /// NTFS boot sector of a volume.
    /// </summary>
    public class NTFSBootSector
    {
        NTFS_BOOT_SECTOR __Data;

        internal NTFSBootSector(Segment Sector)
        {
            // Marshals the 512-byte NTFS_BOOT_SECTOR layout from the start of the segment before
            // either check runs.
            __Data = (NTFS_BOOT_SECTOR)Marshal.PtrToStructure(Sector.Data, typeof(NTFS_BOOT_SECTOR));
            // "NTFS    " in the OEM id
            if (__Data.oem_id != 0x202020205346544EUL || __Data.end_of_sector_marker != 0xAA55)
                throw new NTFSException("Invalid NTFS boot sector");
            // Rejecting a zero sector size or zero sectors per cluster keeps ClusterSize nonzero,
            // so the multiplier NTFS_FS derives from it is at least 1.
            if (SectorSize == 0 || __Data.bpb.sectors_per_cluster == 0)
                throw new NTFSException("Invalid NTFS boot sector geometry");
        }

        public uint SectorSize
        {
            get { return __Data.bpb.bytes_per_sector; }
        }

        public uint ClusterSize
        {
            // For example, 512 bytes per sector and 8 sectors per cluster give 4096; a ushort
            // times a byte cannot overflow uint.
            get { return SectorSize * __Data.bpb.sectors_per_cluster; }
        }

        public ulong MFTStartCluster
        {
            get { return __Data.mft_lcn; }
        }

        public ulong MFTMirrStartCluster
        {
            get { return __Data.mftmirr_lcn; }
        }

        /// <summary>
        /// A negative count means 2 to the minus count bytes.
        /// </summary>
        public uint MFTRecordSize
        {
            get { return __SizeOf(__Data.clusters_per_mft_record); }
        }

        public uint IndexRecordSize
        {
            get { return __SizeOf(__Data.clusters_per_index_record); }
        }

        /// <summary>
        /// Worked values: -10 gives 1 &lt;&lt; 10 = 1024 bytes, and 1 with 4096-byte clusters gives
        /// 4096.
        /// </summary>
        uint __SizeOf(sbyte Clusters)
        {
            return Clusters < 0 ? 1u << -Clusters : (uint)Clusters * ClusterSize;
        }
    }

    /// <summary>
    /// An NTFS volume; descriptors are MFT references.
    /// </summary>
    public class NTFS_FS : IFileSystem
    {
        /// <summary>
        /// __PartitionSpace keeps the caller's clusters; __Space is the same volume regrouped into
        /// NTFS clusters, and every read after construction goes through it.
        /// </summary>
        IClusterSpace __PartitionSpace;
        IClusterSpace __Space;
        NTFSBootSector __BootSector;
        NTFSMFT __MFT;
        NTFSDirectory __Root;
        NTFSBitmap __Bitmap;

        public NTFS_FS(IClusterSpace PartitionSpace)
        {
            __PartitionSpace = PartitionSpace;
            // A buffer of one partition cluster, filled from cluster 0.
            Segment Sector = new Segment(PartitionSpace.ClusterSize);
            PartitionSpace.ReadClusters(0, 1, Sector);
            __BootSector = new NTFSBootSector(Sector);

            // NTFS clusters must be whole multiples of partition clusters: 4096 over 512 gives a
            // multiplier of 8, while 4096 over 3072 is rejected.
            if (__BootSector.ClusterSize % PartitionSpace.ClusterSize != 0)
                throw new NTFSException("NTFS cluster size does not fit the partition space");
            __Space = new ClusterMultiplier(PartitionSpace, __BootSector.ClusterSize / PartitionSpace.ClusterSize);

            // MFT positions in the boot sector count NTFS clusters, so the MFT is given the
            // regrouped space and not the partition space.
            __MFT = new NTFSMFT(__Space, __BootSector.MFTRecordSize, __BootSector.MFTStartCluster, __BootSector.MFTMirrStartCluster, SectorSize, false);
            __Root = new NTFSDirectory(__BootSector.IndexRecordSize, SectorSize);
            // The root has a fixed record number, so it is loaded straight from the MFT without
            // any directory lookup.
            __Root.Initialize(__MFT.ReadMFTEntry((ulong)NTFSMetaFiles.cmfRootDirectory), __Space, __MFT);
            __Bitmap = new NTFSBitmap(this);
        }

        public NTFSBootSector BootSector
        {
            get { return __BootSector; }
        }

        public uint SectorSize
        {
            get { return __BootSector.SectorSize; }
        }

        public NTFSMFT MFT
        {
            get { return __MFT; }
        }

        public NTFSDirectory Root
        {
            get { return __Root; }
        }

        public NTFSBitmap Bitmap
        {
            get { return __Bitmap; }
        }

        /// <summary>
        /// The volume in NTFS clusters.
        /// </summary>
        public IClusterSpace Space
        {
            get { return __Space; }
        }

        public IFSDirectory RootDirectory
        {
            get { return __Root; }
        }

        /// <summary>
        /// Quick reads the root directory; Normal also reads every MFT record in use (records never
        /// written are passed over); Detailed also reads every file's streams. A damaged structure
        /// throws.
        /// </summary>
        public void Verify(VerifyLevel Level)
        {
            // Running the enumeration to its end makes every root entry get parsed; the body is
            // empty because only a thrown exception matters.
            foreach (NTFSFileNameAttr FNA in __Root.EnumDirContents(__Space)) { }
            if (Level == VerifyLevel.Quick)
                return;
            foreach (NTFSFile File in __MFT.EnumFiles(NTFSMFT.MFTEnumTolerantHandler, this))
            {
                // Deleted records are still enumerated, but their streams are never read, even at
                // Detailed.
                if (Level != VerifyLevel.Detailed || File.BaseEntry.IsDeleted)
                    continue;
                foreach (ILinearSpace Stream in File.EnumDataStreams(__Space))
                {
                    Segment Buffer = new Segment(__Space.ClusterSize);
                    // Each stream is read in cluster-sized chunks with a shorter last chunk; a
                    // 10000-byte stream with 4096-byte clusters reads 4096, 4096, then 1808.
                    for (ulong Pos = 0; Pos < Stream.Size; Pos += Buffer.Size)
                        Stream.ReadData(Pos, (uint)Math.Min(Buffer.Size, Stream.Size - Pos), Buffer);
                }
            }
        }

        public bool IsDirectory(object Descriptor)
        {
            // Unboxing needs a boxed ulong; a boxed int or long throws InvalidCastException.
            return __MFT.ReadMFTEntry((ulong)Descriptor).IsDirectoryEntry;
        }

        public IFSFile FileForDescriptor(object Descriptor)
        {
            NTFSFile File = new NTFSFile();
            File.Initialize(__MFT.ReadMFTEntry((ulong)Descriptor), __Space, __MFT);
            return File;
        }

        public IFSDirectory DirectoryForDescriptor(object Descriptor)
        {
            // The root returns the instance built in the constructor, so all callers share it;
            // every other directory gets a new object on each call.
            if (IsRootDirDescriptor(Descriptor))
                return __Root;
            NTFSDirectory Dir = new NTFSDirectory(__BootSector.IndexRecordSize, SectorSize);
            Dir.Initialize(__MFT.ReadMFTEntry((ulong)Descriptor), __Space, __MFT);
            return Dir;
        }

        public IFSFile FSObjectForDescriptor(object Descriptor)
        {
            // Reads the entry once to test the directory flag and again inside the chosen method,
            // except for the root, which comes back cached.
            if (IsDirectory(Descriptor))
                return DirectoryForDescriptor(Descriptor);
            return FileForDescriptor(Descriptor);
        }

        public IEnumerable<IFileNameInfo> EnumDirContents(IFSDirectory Directory)
        {
            return Directory.EnumDirContents(this);
        }

        public bool IsRootDirDescriptor(object Descriptor)
        {
            return __MFT.IsRootDirDescriptor((ulong)Descriptor);
        }

        public string FSTypeName
        {
            get { return "NTFS"; }
        }

        /// <summary>
        /// Major and minor version from the volume information of $Volume.
        /// </summary>
        public string FSVersion
        {
            get
            {
                // Resident attributes of $Volume are scanned; bytes 8 and 9 of the volume
                // information value are the major and minor version, so 3 and 1 give "3.1".
                NTFSFileEntry Volume = __MFT.ReadMFTEntry((ulong)NTFSMetaFiles.cmfVolume);
                foreach (NTFSResidentTransport T in Volume.Residents)
                    if (T.Type == ATTR_TYPES.AT_VOLUME_INFORMATION)
                    {
                        byte[] Info = T.Value;
                        return Info[8] + "." + Info[9];
                    }
                // Without a volume information attribute, the result is the empty string and not
                // null.
                return "";
            }
        }

        public bool IsFSCaseSensitive
        {
            get { return false; }
        }
    }
}
