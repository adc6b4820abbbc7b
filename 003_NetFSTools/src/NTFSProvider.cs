using System.Collections.Generic;

namespace NetFSTools
{
    /// <summary>
    /// Gives the data of the items NTFSBlockBuilder makes: FSDependedTag is the disk sector of the
    /// item's MFT record, the stream name follows ':' in the item name, and RecoverInformation
    /// holds the VCN range of an anonymous data bulk. Clusters are those of FileSystemBlock.ClusterSpace.
    /// </summary>
    public class NTFSProvider : FSProvider
    {
        NTFSFileEntry __ReadEntry(FSFileItem Item, FileSystemBlock FSBlock)
        {
            IClusterSpace Disk = FSBlock.DiskSpace;
            Segment Record = new Segment(CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);
            new ClusterLinearizer(Disk).ReadData((ulong)(uint)Item.FSDependedTag * Disk.ClusterSize, Record.Size, Record);
            return new NTFSFileEntry(Record, Disk.ClusterSize, false, CommonConstants.NTFS_MFT_REF_UNKNOWN);
        }

        /// <summary>
        /// A file whose attributes spill into extension records, gathered through the MFT of the
        /// volume; null when the volume cannot be mounted.
        /// </summary>
        NTFSFile __WholeFile(NTFSFileEntry Entry, FileSystemBlock FSBlock)
        {
            try
            {
                NTFS_FS Volume = new NTFS_FS(FSBlock.PartitionSpace);
                // an NTFS 3.1 record holds its own number at 0x2C
                ulong BaseRef = Entry.IsBaseEntry ? (uint)System.Runtime.InteropServices.Marshal.ReadInt32(Entry.Segment.Data, 0x2C) : Entry.BaseMFTRef;
                NTFSFile File = new NTFSFile();
                File.Initialize(Volume.MFT.ReadMFTEntry(BaseRef), Volume.Space, Volume.MFT);
                return File;
            }
            catch (NTFSException)
            {
                return null;
            }
        }

        NTFSDataStreamDescriptor __StreamDescriptor(FSFileItem Item, FileSystemBlock FSBlock, out NTFSFile File)
        {
            NTFSFileEntry Entry = __ReadEntry(Item, FSBlock);
            File = new NTFSFile();
            File.InitializeWithEntry(Entry, FSBlock.ClusterSpace, true);
            if (File.DataDescriptorForName(Item.StreamName) == null && (!Entry.IsBaseEntry || File.MFTRefs.Count > 0))
                File = __WholeFile(Entry, FSBlock) ?? File;
            NTFSDataStreamDescriptor Desc = File.DataDescriptorForName(Item.StreamName);
            if (Desc == null)
                throw new NTFSException("No data stream '" + Item.StreamName + "' in the MFT record of " + Item.Name);
            return Desc;
        }

        /// <summary>
        /// An anonymous bulk holds only its own VCN range, moved to start at VCN 0.
        /// </summary>
        ExtentList __BulkMapping(ExtentList Mapping, NTFSBlockBuilder.NTFSDataBulkInformation Bulk)
        {
            ExtentList Result = new ExtentList();
            foreach (Extent E in Mapping)
                if (E.VCN >= Bulk.LowestVCN && E.VCN <= Bulk.HighestVCN)
                    Result.AddMapping(E.VCN - Bulk.LowestVCN, E.Tag, E.Length);
            return Result;
        }

        public ExtentList GetFileMapping(FSFileItem Item, FileSystemBlock FSBlock)
        {
            NTFSFile File;
            NTFSBigDataStreamDescriptor Desc = __StreamDescriptor(Item, FSBlock, out File) as NTFSBigDataStreamDescriptor;
            if (Desc == null)
                return null;
            if (Item.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation)
                return __BulkMapping(Desc.ExtentList, (NTFSBlockBuilder.NTFSDataBulkInformation)Item.RecoverInformation);
            return Desc.ExtentList;
        }

        public bool HasFileMapping(FSFileItem Item, FileSystemBlock FSBlock)
        {
            NTFSFile File;
            return __StreamDescriptor(Item, FSBlock, out File) is NTFSBigDataStreamDescriptor;
        }

        /// <summary>
        /// Every file is read on its own, so there is no shared context.
        /// </summary>
        public object PrepareRecoverContext(FileSystemBlock FSBlk, IEnumerable<FSFileItem> FilesToRecover)
        {
            return null;
        }

        public ILinearSpace GetFileSpace(FSFileItem Item, FileSystemBlock FSBlock, object RecoverContext)
        {
            NTFSFile File;
            NTFSDataStreamDescriptor Desc = __StreamDescriptor(Item, FSBlock, out File);
            if (Item.RecoverInformation is NTFSBlockBuilder.NTFSDataBulkInformation)
            {
                ExtentList Mapping = GetFileMapping(Item, FSBlock);
                return new ClusterLinearizer(new MappedClusterSpace(FSBlock.ClusterSpace, Mapping), Item.SizeValue);
            }
            return File.DataStreamDescToLinearSpace(FSBlock.ClusterSpace, Desc);
        }
    }
}
