/*
 * Reads a disk's MBR and, by following extended-partition links, each chained table, turning each
 * used entry into a PartitionInfo whose type and status come from the entry's type byte.
 * EnumPartitions starts at sector 0. The recursive iterator reads one sector per table, yields its
 * entries in order and recurses depth-first into each extended entry right after yielding it,
 * sharing one set of visited sectors across the walk. Because these are iterators, no sector is
 * read until the result is enumerated, and an invalid table throws PartitionTableError partway
 * through enumeration. PartitionInfo holds each result and formats sizes assuming 512-byte
 * sectors.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools
{
    public class PartitionTableError : Exception
    {
        public PartitionTableError(string message)
            : base(message)
        {

        }
    }

    public class PartitionTable
    {
        /// <summary>
        /// Sets how a type-5 entry's start is resolved: pasStandard makes it relative to the table
        /// holding it, and pas0F makes it relative to the enclosing extended partition's base.
        /// </summary>
        private enum PartitionAddressScheme
        {
            pasStandard,
            pas0F
        }

        private static void __PartitionByte2TypeStatus(byte PT, out EPartitionType PartitionType, out EPartitionStatus Status)
        {
            // Bytes not listed keep UNKPartition with Good status; only 0xC7 changes the status,
            // to Average.
            Status = EPartitionStatus.Good;
            PartitionType = EPartitionType.UNKPartition;

            switch (PT)
            {
                case 0x7:
                case 0x87:
                    PartitionType = EPartitionType.NTFSPartition;
                    break;
                case 0x1:
                case 0x11:
                    PartitionType = EPartitionType.FAT12Partition;
                    break;
                case 0x4:
                case 0x6:
                case 0x14:
                case 0x16:
                case 0x1E:
                case 0x24:
                case 0x86:
                case 0x90:
                case 0x92:
                case 0x9A:
                    PartitionType = EPartitionType.FAT16Partition;
                    break;
                case 0xB:
                case 0xC:
                case 0x1B:
                case 0x1C:
                case 0x8B:
                case 0x8C:
                case 0x97:
                case 0x98:
                    PartitionType = EPartitionType.FAT32Partition;
                    break;
                case 0xC7:
                    Status = EPartitionStatus.Average;
                    PartitionType = EPartitionType.NTFSPartition;
                    break;
            } // sw PartitionType
        }

        #region Retrieving partition map
       

        public static IEnumerable<PartitionInfo> EnumPartitions(IClusterSpace DiskSpace)
        {
            // Sector 0 holds the MBR, and the extended base stays 0 until an extended entry sets
            // one.
            return __EnumPartitionsRecursive(DiskSpace, 0, 0, PartitionAddressScheme.pasStandard);
        }

        private static IEnumerable<PartitionInfo> __EnumPartitionsRecursive(IClusterSpace DiskSpace, uint AbsoluteMbrSector, uint ExtendedBaseSector, PartitionAddressScheme AddressScheme)
        {
            // Each public walk gets a fresh visited-sector dictionary, which all its recursive
            // calls share.
            foreach (PartitionInfo Inf in __EnumPartitionsRecursive(DiskSpace, AbsoluteMbrSector, ExtendedBaseSector, AddressScheme, new Dictionary<uint, bool>()))
                yield return Inf;
        }

        private static IEnumerable<PartitionInfo> __EnumPartitionsRecursive(IClusterSpace DiskSpace, uint AbsoluteMbrSector, uint ExtendedBaseSector, PartitionAddressScheme AddressScheme, Dictionary<uint, bool> VisitedSectors)
        {
            // A table sector seen before is skipped, so a chain whose links loop back ends instead
            // of recursing forever.
            if (VisitedSectors.ContainsKey(AbsoluteMbrSector))
                yield break;
            VisitedSectors[AbsoluteMbrSector] = true;

            // One cluster of DiskSpace is read as the table sector, with the sector number passed
            // as the cluster number.
            Segment Sector = new Segment(DiskSpace.ClusterSize);

            DiskSpace.ReadClusters(AbsoluteMbrSector, 1, Sector);
            MBR mbr = new MBR(Sector);
           
            // This check runs for each chained table too. A bad table therefore stops enumeration
            // with PartitionTableError after earlier partitions have already been yielded.
            if (!mbr.IsValidMBR())
                throw new PartitionTableError("Invalid MBR/EBR sector " + AbsoluteMbrSector);

            for (int i = 0; i < 4; i++)
            {
                MBR.SPartitionEntry Entry = mbr.Entries[i];
                
                // For type 5, the position of the child table depends on the scheme in effect.
                // Under the standard scheme (in the MBR) it is relative to the MBR, and it starts
                // the extended partition that the links of its chain are relative to. Under the
                // 0F scheme it is relative to the base of the enclosing extended partition.
                if (Entry.partition_type == 5) // extended partition
                {
                    if (AddressScheme == PartitionAddressScheme.pasStandard)
                    {
                        PartitionInfo Info = new PartitionInfo();
                        // In the MBR the child table lies at the MBR-relative start, which also
                        // becomes the base that later links use. Example: an entry starting at
                        // 2048 yields an extended partition at 2048 and reads the next table at
                        // 2048 with base 2048.
                        Info.StartingSector = AbsoluteMbrSector + Entry.starting_sector;
                        Info.SectorCount = Entry.sectors_count;
                        Info.PartitionType = EPartitionType.ExtendedPartition;
                        Info.Status = EPartitionStatus.Good;
                        yield return Info;

                        foreach (PartitionInfo Inf in __EnumPartitionsRecursive(DiskSpace, AbsoluteMbrSector + Entry.starting_sector, AbsoluteMbrSector + Entry.starting_sector, PartitionAddressScheme.pas0F, VisitedSectors))
                            yield return Inf;
                    }
                    else
                    {
                        PartitionInfo Info = new PartitionInfo();
                        // Inside a chain a link is relative to the base, which is passed down
                        // unchanged. Example: with base 2048, a link starting at 10000 reads the
                        // next table at 12048.
                        Info.StartingSector = ExtendedBaseSector + Entry.starting_sector;
                        Info.SectorCount = Entry.sectors_count;
                        Info.PartitionType = EPartitionType.ExtendedPartition;
                        Info.Status = EPartitionStatus.Good;

                        yield return Info;

                        foreach (PartitionInfo Inf in __EnumPartitionsRecursive(DiskSpace, ExtendedBaseSector + Entry.starting_sector, ExtendedBaseSector, AddressScheme, VisitedSectors))
                            yield return Inf;
                    }
                } // if extended
                else
                    if (Entry.partition_type == 0xF)
                    {
                        // Type 0xF is always taken relative to the current table, and it starts a
                        // new base under the 0F scheme wherever it appears.
                        PartitionInfo Info = new PartitionInfo();
                        Info.SectorCount = Entry.sectors_count;
                        Info.PartitionType = EPartitionType.ExtendedPartition;
                        Info.StartingSector = AbsoluteMbrSector + Entry.starting_sector;
                        Info.Status = EPartitionStatus.Good;

                        yield return Info;

                        foreach (PartitionInfo Inf in __EnumPartitionsRecursive(DiskSpace, 
                            AbsoluteMbrSector + Entry.starting_sector, AbsoluteMbrSector + Entry.starting_sector, PartitionAddressScheme.pas0F, VisitedSectors))
                            yield return Inf;
                    }
                    else
                        if (Entry.sectors_count != 0)
                        {
                            // Only slots with a nonzero sector count are reported; empty slots are
                            // skipped whatever their type byte.
                            PartitionInfo Info = new PartitionInfo();
                            // Data partitions are relative to the table holding them: in the table
                            // at 2048, an entry starting at 63 lies at 2111.
                            Info.StartingSector = AbsoluteMbrSector + Entry.starting_sector;
                            Info.SectorCount = Entry.sectors_count;

                            EPartitionType PT;
                            EPartitionStatus PS;

                            __PartitionByte2TypeStatus(Entry.partition_type, out PT, out PS);

                            Info.PartitionType = PT;
                            Info.Status = PS;

                            yield return Info;
                        }
            }
        }
        #endregion
    }


    /// <summary>
    /// Block partition info
    /// </summary>
    [Serializable]
    public struct PartitionInfo
    {
        private EPartitionStatus __Status;
        private EPartitionType __PartitionType;
        private uint __StartingSector;
        private uint __SectorCount;

        /// <summary>
        /// Sector size used by Size and FriendlyPartitionSize, whatever the disk's own sector size.
        /// </summary>
        private const int DefaultSectorSize = 512;

        public override string ToString()
        {
            return "Partition at " + __StartingSector + " size: " + __SectorCount + " secs " + __PartitionType +
                " status: " + __Status;
        }

        public EPartitionType PartitionType { get { return __PartitionType; } set { __PartitionType = value; } }

        public string FriendlyPartitionType
        {
            get
            {
                // Any type without a label here, UNKPartition included, shows as Unknown.
                switch (__PartitionType)
                {
                    case EPartitionType.FAT12Partition: return "FAT 12";
                    case EPartitionType.FAT16Partition: return "FAT 16";
                    case EPartitionType.FAT32Partition: return "FAT 32";
                    case EPartitionType.NTFSPartition: return "NTFS";
                    case EPartitionType.ExtendedPartition: return "Extended partition";
                    default: return "Unknown";
                }
            }
        }

        public string FriendlyPartitionStatus
        {
            get
            {
                switch (__Status)
                {
                    case EPartitionStatus.Good: return "Good";
                    case EPartitionStatus.Average: return "Average";
                    case EPartitionStatus.LooksGood: return "Looks good";
                    case EPartitionStatus.Poor: return "Poor";
                    default: return "Unknown health";
                }
            }
        }

        public string FriendlyPartitionSize
        {
            get
            {
                // Computed in ulong so that the sector count times 512 cannot overflow. The unit
                // is chosen from the byte total and the shifted value is truncated. Example:
                // 3,000,000 sectors give 1,536,000,000 bytes, at least 1073741824, so the result
                // is 1 GB.
                ulong Value = DefaultSectorSize;
                Value *= (ulong)this.SectorCount;

                if (Value < 1024) return (Value).ToString() + " B";

                ulong Res = ( Value ) >> 10;
                if (Value < 1048576) return (Res).ToString() + " KB";

                Res = Value >> 20;
                if (Value < 1073741824) return (Res).ToString() + " MB";

                Res = Value >> 30;
                return (Res).ToString() + " GB";
            }
        }

        public ulong Size { get { return (ulong)SectorCount * DefaultSectorSize; } }
        public uint StartingSector { get { return __StartingSector; } set { __StartingSector = value; } }
        /// <summary>
        /// Exclusive end, the first sector after the partition: start 63 with 100 sectors gives
        /// 163.
        /// </summary>
        public uint EndingSector { get { return __StartingSector + __SectorCount; } }
        public uint SectorCount { get { return __SectorCount; } set { __SectorCount = value; } }
        public EPartitionStatus Status { get { return __Status; } set { __Status = value; } }
    }
}
