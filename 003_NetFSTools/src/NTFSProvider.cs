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

        NTFSDataStreamDescriptor __StreamDescriptor(FSFileItem Item, FileSystemBlock FSBlock, out NTFSFile File)
        {
            File = new NTFSFile();
            File.InitializeWithEntry(__ReadEntry(Item, FSBlock), FSBlock.ClusterSpace, true);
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
