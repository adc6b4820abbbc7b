/*
 * Rebuilds an NTFS partition's file tree from structures a prior scan found, in four stages that
 * _BuilderThreadProc runs in order. The MFT pass turns each file record inside the partition into
 * file items and counts the cluster sizes records imply; for directory records it only notes the
 * location. Once the cluster size is settled and the cluster space set up, those directory records
 * are reread. Their index entries yield directory items and fill in sizes the MFT pass could not
 * learn. The last two stages place directories under their parents, adding missing ancestors, then
 * hang each file under its directory, the root or the lost folder.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools
{
    [ManageableJobPausable()]
    [ManageableJobStopable()]
    public class NTFSBlockBuilder: FSBlockBuilder
    {
        /// <summary>
        /// VCN range of an anonymous non-resident data attribute, kept on the item as
        /// RecoverInformation.
        /// </summary>
        public struct NTFSDataBulkInformation
        {
            public UInt64 HighestVCN;
            public UInt64 LowestVCN;
        }

        /// <summary>
        /// Key that treats two file items as equal when their parent references and names match.
        /// This lets an index entry find the MFT-derived item with the same name in the same
        /// directory. Equals expects another UniqueFileItem, and a null name hashes as 0.
        /// </summary>
        internal class UniqueFileItem
        {
            FSFileItem __Item;

            public UniqueFileItem(FSFileItem Item)
            {
                __Item = Item;
            }

            public override bool Equals(object obj)
            {
                UniqueFileItem Comparer = (UniqueFileItem)obj;
                UInt64 ParentDirRef1 = (UInt64)Comparer.Item.FSDependedParentTag;
                UInt64 ParentDirRef2 = (UInt64)__Item.FSDependedParentTag;
                return ParentDirRef1 == ParentDirRef2 && Comparer.Item.Name == __Item.Name;
            }

            public override int GetHashCode()
            {
                UInt64 ParentDirRef = (UInt64)__Item.FSDependedParentTag;
                return ParentDirRef.GetHashCode() ^ (__Item.Name == null ? 0 : __Item.Name.GetHashCode());
            }

            public FSFileItem Item
            {
                get { return __Item; }
                set { __Item = value; }
            }
        }


        /// <summary>
        /// Every directory item made from an index entry, with its MFT reference; its keys drive
        /// __BuildDirectoryTree.
        /// </summary>
        Dictionary<FSDirectoryItem, UInt64> __MFTRefsByDirItem = new Dictionary<FSDirectoryItem, UInt64>();
        /// <summary>
        /// One directory item per MFT reference, the one with the latest ModifyDate, used to look
        /// up missing parents.
        /// </summary>
        Dictionary<UInt64, FSDirectoryItem> __DirItemsByMFTRefs = new Dictionary<UInt64, FSDirectoryItem>();
        /// <summary>
        /// Directories on the current recursion path of __RecursiveAddWithParents; finding a parent
        /// here means the chain loops.
        /// </summary>
        HashSet<FSDirectoryItem> __ItemsBeingAdded = new HashSet<FSDirectoryItem>();
        /// <summary>
        /// Every file item from the MFT pass with the location of its record; its keys are placed
        /// into folders by __BuildFileRelations.
        /// </summary>
        Dictionary<FSFileItem, UInt32> __FileItems = new Dictionary<FSFileItem, UInt32>();
        /// <summary>
        /// Placeholder items whose size is UNKNOWN_SIZE, keyed by parent and name so index entries
        /// can supply the size.
        /// </summary>
        Dictionary<UniqueFileItem, FSFileItem> __UnknownSizedFiles = new Dictionary<UniqueFileItem, FSFileItem>();
        /// <summary>
        /// Reused lookup key whose Item is set before a lookup and cleared after, so no key is
        /// allocated per index entry.
        /// </summary>
        UniqueFileItem __TmpUniqueFileItem = new UniqueFileItem(null);

        /// <summary>
        /// Anonymous non-resident items whose SizeValue is still a cluster count until
        /// __DeterminePreferredClusterSize multiplies it.
        /// </summary>
        List<FSFileItem> __UnknownSizedAnonymousBlocks = new List<FSFileItem>();
        /// <summary>
        /// Locations of directory records, reread in __ProcessINDXBlocks.
        /// </summary>
        List<UInt32> __SectorsOfMFTRecordsWithIndexBlocks = new List<UInt32>();
        /// <summary>
        /// Number of MFT records implying each cluster size.
        /// </summary>
        Dictionary<UInt32, UInt32> __ClusterSizeStatistics = new Dictionary<UInt32, UInt32>();

        public NTFSBlockBuilder(Int32 ReportingInterval)
            : base(4, ReportingInterval)
        {
        }

        /// <summary>
        /// File items take their size from the name attribute's DataSize; directories get no size.
        /// The record's own reference becomes FSDependedTag and the parent's reference
        /// FSDependedParentTag.
        /// </summary>
        FSItem NTFSFileName2FSItem(NTFSFileNameAttr fna)
        {
            FSItem Item;
            if (fna.IsDirectory)
            {
                Item = new FSDirectoryItem();
            }
            else
            {
                FSFileItem File = new FSFileItem();
                File.SizeValue = (UInt64)fna.DataSize;
                Item = File;
            }

            Item.CreateDate = fna.CreateTime;
            Item.ModifyDate = fna.ModifyTime;
            Item.Name = fna.FileName;
            Item.Attributes = fna.Attributes;
            Item.FSDependedTag = fna.MFTRef;
            Item.FSDependedParentTag = fna.ParentDirectoryMFTRef;

            return Item;
        }

        /// <summary>
        /// Each non-alias name yields one file item per data attribute, named name:stream for named
        /// streams and sized by DataSize or ValueLength. Each item is tagged with the record's
        /// location. If no unnamed data attribute has been seen, a placeholder of unknown size is
        /// added as well and registered for __ProcessIndexEntries to size.
        /// </summary>
        void __ProcessNTFSFileEntry(NTFSFileEntry fe, UInt32 sector)
        {
            Boolean HasDataAttributes = false;
            Boolean HasUnnamedDataAttributes = false;

            foreach (NTFSFileNameAttr fna in fe.EnumFileNames())
            {
                if (fna.IsAlias) continue;

                foreach (NTFSNonResidentTransport attr in fe.NonResidents)
                {
                    if (attr.Type == ATTR_TYPES.AT_DATA)
                    {
                        FSFileItem e = new FSFileItem();
                        e.SizeValue = attr.DataSize;
                        e.CreateDate = fna.CreateTime;
                        e.ModifyDate = fna.ModifyTime;
                        e.Name = fna.FileName;
                        if (attr.Name != "")
                        {
                            e.Name += ":" + attr.Name;
                        }
                        else
                        {
                            HasUnnamedDataAttributes = true;
                        }
                        e.Attributes = fna.Attributes;
                        e.FSDependedTag = sector;
                        e.IsDeleted = fe.IsDeleted;
                        e.FSDependedParentTag = fna.ParentDirectoryMFTRef;
                        __FileItems[e] = sector;
                        HasDataAttributes = true;
                    }
                }

                foreach (NTFSResidentTransport attr in fe.Residents)
                {
                    if (attr.Type == ATTR_TYPES.AT_DATA)
                    {
                        FSFileItem e = new FSFileItem();
                        e.SizeValue = attr.ValueLength;
                        e.CreateDate = fna.CreateTime;
                        e.ModifyDate = fna.ModifyTime;
                        e.Name = fna.FileName;
                        if (attr.Name != "")
                        {
                            e.Name += ":" + attr.Name;
                        }
                        else
                        {
                            HasUnnamedDataAttributes = true;
                        }
                        e.Attributes = fna.Attributes;
                        e.FSDependedTag = sector;
                        e.IsDeleted = fe.IsDeleted;
                        e.FSDependedParentTag = fna.ParentDirectoryMFTRef;
                        __FileItems[e] = sector;
                        HasDataAttributes = true;
                    }
                }


                if (!HasUnnamedDataAttributes)
                {
                    FSFileItem e = new FSFileItem();
                    e.SizeValue = CommonConstants.UNKNOWN_SIZE;
                    e.CreateDate = fna.CreateTime;
                    e.ModifyDate = fna.ModifyTime;
                    e.Name = fna.FileName;
                    e.Attributes = fna.Attributes;
                    e.FSDependedTag = sector;
                    e.IsDeleted = fe.IsDeleted;
                    e.FSDependedParentTag = fna.ParentDirectoryMFTRef;
                    __FileItems[e] = sector;
                    HasDataAttributes = true;

                    __UnknownSizedFiles[new UniqueFileItem(e)] = e;
                }
            }

            // Any non-alias name sets HasDataAttributes at least through the placeholder, so this
            // branch runs only for records without a usable name. Their data attributes become
            // anonymous items named after the location, with an unknown parent.
            if (!HasDataAttributes)
            {
                foreach (NTFSNonResidentTransport attr in fe.NonResidents)
                {
                    if (attr.Type == ATTR_TYPES.AT_DATA)
                    {
                        FSFileItem e = new FSFileItem();
                        // Size in clusters for now: VCNs 0 to 9 give 10, which becomes 40960 bytes
                        // at a 4096-byte cluster size.
                        e.SizeValue = attr.HighestVCN - attr.LowestVCN + 1;
                        e.CreateDate = DateTime.Now;
                        e.ModifyDate = DateTime.Now;
                        e.Name = "Unk data bulk at " + sector;
                        if (attr.Name != "")
                        {
                            e.Name += ":" + attr.Name;
                        }
                        e.Attributes = 0;
                        e.FSDependedTag = sector;
                        e.IsDeleted = fe.IsDeleted;
                        e.FSDependedParentTag = CommonConstants.NTFS_MFT_REF_UNKNOWN;

                        NTFSDataBulkInformation Info;
                        Info.LowestVCN = attr.LowestVCN;
                        Info.HighestVCN = attr.HighestVCN;
                        e.RecoverInformation = Info;
                        __FileItems[e] = sector;
                        __UnknownSizedAnonymousBlocks.Add(e);
                    }
                }

                foreach (NTFSResidentTransport attr in fe.Residents)
                {
                    if (attr.Type == ATTR_TYPES.AT_DATA)
                    {
                        FSFileItem e = new FSFileItem();
                        // Resident data is already measured in bytes, so these items are not
                        // queued for scaling.
                        e.SizeValue = attr.ValueLength;
                        e.CreateDate = DateTime.Now;
                        e.ModifyDate = DateTime.Now;
                        e.Name = "Unk small data bulk at " + sector;
                        if (attr.Name != "")
                        {
                            e.Name += ":" + attr.Name;
                        }
                        e.Attributes = 0;
                        e.FSDependedTag = sector;
                        e.IsDeleted = fe.IsDeleted;
                        e.FSDependedParentTag = CommonConstants.NTFS_MFT_REF_UNKNOWN;
                        __FileItems[e] = sector;
                    }
                }

            }
        }

        /// <summary>
        /// Every directory name seen goes into __MFTRefsByDirItem, but __DirItemsByMFTRefs keeps
        /// only the newest copy per reference; on equal dates the first stays.
        /// </summary>
        void __AddRelation(NTFSFileNameAttr fna)
        {
            FSDirectoryItem Item = (FSDirectoryItem)NTFSFileName2FSItem(fna);
            __MFTRefsByDirItem[Item] = fna.MFTRef;

            FSDirectoryItem DirItem;
            if (__DirItemsByMFTRefs.TryGetValue(fna.MFTRef, out DirItem))
            {
                if (Item.ModifyDate > DirItem.ModifyDate)
                {
                    __DirItemsByMFTRefs[fna.MFTRef] = Item;
                }
            }
            else
            {
                __DirItemsByMFTRefs[fna.MFTRef] = Item;
            }
        }

        /// <summary>
        /// Adds a directory under its parent, first adding any missing ancestors known from the
        /// index scan; directories with an unknown parent go under the lost folder. Recurses once
        /// per missing ancestor; a parent chain that loops back ends under the lost folder.
        /// </summary>
        private void __RecursiveAddWithParents(FileSystemBlock FSBlock, FSDirectoryItem Item)
        {
            // The low 48 bits of an MFT reference hold the record number and the high 16 bits a
            // sequence number, so the mask compares record numbers only.
            if (((UInt64)Item.FSDependedTag & 0x0000FFFFFFFFFFFFUL) == 0x5)
            {
                //Do not process MFT_REF_ROOT
                return;
            }
            // A parent already placed in the block is used as is, which ends the recursion.
            FSDirectoryItem RealParent = FSBlock.DirectoryItemByFSDependedTag(Item.FSDependedParentTag);
            if (RealParent != null)
            {
                FSBlock.AddItem(Item, RealParent);
            }
            else
            {
                if (((UInt64)Item.FSDependedParentTag & 0x0000FFFFFFFFFFFFUL) == 0x5)
                {
                    FSBlock.AddItem(Item, FSBlock.RootDirectory);
                }
                else
                {
                    FSDirectoryItem ParentItem;
                    __ItemsBeingAdded.Add(Item);
                    if (__DirItemsByMFTRefs.TryGetValue((UInt64)Item.FSDependedParentTag, out ParentItem) && !__ItemsBeingAdded.Contains(ParentItem))
                    {
                        __RecursiveAddWithParents(FSBlock, ParentItem);
                        FSBlock.AddItem(Item, ParentItem);
                    }
                    else
                    {
                        FSBlock.AddItem(Item, FSBlock.LostDirectory);
                    }
                    // Removing the item once placed lets other chains pass through it later.
                    __ItemsBeingAdded.Remove(Item);
                }
            }

        }

        /// <summary>
        /// Directory entries go to __AddRelation; file entries only correct placeholder sizes and
        /// are then dropped. When the index size differs, an unknown size is always replaced. A
        /// known size is replaced only if the entry's modify or create time is not older than the
        /// item's.
        /// </summary>
        void __ProcessIndexEntries(IEnumerable<NTFSIndexEntry> Entries)
        {
            FSFileItem TestedItem;
            foreach (NTFSIndexEntry e in Entries)
            {
                NTFSFileNameAttr fna = new NTFSFileNameAttr(e.Key, 0, (UInt32)e.KeyLength, e.IndexedFileMFTRef);
                if (fna.IsDirectory && !fna.IsAlias)
                {
                    __AddRelation(fna);
                }
                else if (!fna.IsDirectory && !fna.IsAlias)
                {
                    FSFileItem NewItem = (FSFileItem)NTFSFileName2FSItem(fna);
                    __TmpUniqueFileItem.Item = NewItem;
                    //Checking on unknown sized
                    if (__UnknownSizedFiles.TryGetValue(__TmpUniqueFileItem, out TestedItem))
                    {
                        if ((Int64)TestedItem.SizeValue != fna.DataSize)
                        {
                            if (TestedItem.SizeValue == CommonConstants.UNKNOWN_SIZE)
                            {
                                TestedItem.SizeValue = (UInt64)fna.DataSize;
                            }
                            else if ((fna.ModifyTime >= TestedItem.ModifyDate) || (fna.CreateTime >= TestedItem.CreateDate))
                            {
                                TestedItem.SizeValue = (UInt64)fna.DataSize;
                            }
                        }
                    }
                    __TmpUniqueFileItem.Item = null;
                    GC.SuppressFinalize(NewItem);
                }
            }


        }

        /// <summary>
        /// A first pass counts the hits within the partition for progress; SetupPercent is reached
        /// only after such a hit, so the count is never zero there. Each record is read at Sector
        /// times the disk space's ClusterSize. Hits that are not MFT records, or that fail to read
        /// or parse, are skipped. Errors later in processing are swallowed. Directory records are
        /// only noted here, because their index blocks are read through the cluster space that
        /// _BuilderThreadProc sets up after this pass.
        /// </summary>
        private void __ProcessMFTEntries(FSBlockBuilderParameters Params)
        {
            PartitionInfo pinfo = Params.FSBlock.PartitionInfo;

            UInt32 TotalMftRecords = 0;
            // Last partition sector, inclusive.
            UInt32 ToPosition = pinfo.StartingSector + pinfo.SectorCount - 1;
            UInt32 clusterSize = Params.FSBlock.DiskSpace.ClusterSize;

            SetupActionAndIncrement("Scanning MFT entries");
            Segment buff = new Segment((int)CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

            UInt32 culturalProgress = 0;
            foreach (FSStructure structureHit in Params.Context.EnumStructures(EStructureClass.NTFS))
            {
                if ((structureHit.Sector >= pinfo.StartingSector) && (structureHit.Sector <= ToPosition)) TotalMftRecords++;
            }

            foreach (FSStructure structureHit in Params.Context.EnumStructures(EStructureClass.NTFS))
            {
                if (IsStopping) break;

                // Leaving in finally keeps the pausable section balanced even when an iteration
                // continues early.
                EnterPausableSection();
                try
                {
                    if (structureHit.Sector < pinfo.StartingSector)
                    {
                        continue;
                    }

                    if (structureHit.Sector > ToPosition)
                    {
                        continue;
                    }

                    NTFSFileEntry MFT = null;
                    // The counter is read before it is incremented, so the 250th of 1000 hits
                    // shows 24 percent.
                    SetupPercent(100 * culturalProgress / TotalMftRecords);
                    culturalProgress++;
                    try
                    {
                        if (structureHit.GetValidator(Params.Context) is MFTRecordValidator)
                        {
                            UInt64 AbsouteMFTOffset = structureHit.Sector;
                            AbsouteMFTOffset *= clusterSize;
                            Params.Context.Space.ReadData((UInt64)AbsouteMFTOffset, (UInt32)buff.Size, buff);
                            MFT = new NTFSFileEntry(buff, clusterSize, true, CommonConstants.NTFS_MFT_REF_UNKNOWN);
                            MFT.Tag = structureHit.Sector;
                        }
                        else continue;
                    }
                    catch
                    {
                        continue;
                    }

                    try
                    {
                        UInt32 ClusterSize = MFT.DetermineClusterSize();
                        if (ClusterSize != CommonConstants.CLUSTER_SIZE_UNKNOWN)
                        {
                            UInt32 Freq;
                            if (__ClusterSizeStatistics.TryGetValue(ClusterSize, out Freq))
                            {
                                __ClusterSizeStatistics[ClusterSize] = Freq + 1;
                            }
                            else
                            {
                                __ClusterSizeStatistics[ClusterSize] = 1;
                            }
                        }

                        if (MFT.IsDirectoryEntry)
                        {
                            __SectorsOfMFTRecordsWithIndexBlocks.Add((UInt32)structureHit.Sector);
                        }
                        else
                        {
                            __ProcessNTFSFileEntry(MFT, (UInt32)MFT.Tag);
                        }
                    }
                    catch { }

                }
                finally
                {
                    LeavePausableSection();
                }
            }
        }

        /// <summary>
        /// A cluster size chosen by the user wins outright. Otherwise the fallback is 2048 bytes
        /// for partitions under 2 GiB and the NTFS default for larger ones. Any size implied by MFT
        /// records replaces that fallback, the most frequent winning, and on a tie the first one
        /// enumerated is kept. Anonymous block sizes are scaled here, so this must run exactly once
        /// per build.
        /// </summary>
        UInt32 __DeterminePreferredClusterSize(FSBlockBuilderParameters Params)
        {
            UInt32 ClusterSize;
            if (Params.UserManuallySelectedClusterSize == CommonConstants.CLUSTER_SIZE_UNKNOWN)
            {
                if (Params.FSBlock.PartitionSpace.ClusterCount * Params.FSBlock.PartitionSpace.ClusterSize < 2UL * 1024 * 1024 * 1024)
                {
                    ClusterSize = 512 * 4;
                }
                else
                {
                    ClusterSize = CommonConstants.NTFS_DEFAULT_CLUSTER_SIZE;
                }
                UInt32 PrefFreq = 0;
                foreach (UInt32 Key in __ClusterSizeStatistics.Keys)
                {
                    UInt32 Freq;
                    Freq = __ClusterSizeStatistics[Key];

                    if (Freq > PrefFreq)
                    {
                        ClusterSize = Key;
                        PrefFreq = Freq;
                    }
                }
            }
            else
            {
                ClusterSize = Params.UserManuallySelectedClusterSize;
            }

            //Tuning unknown sized anonymous file sizes
            foreach (FSFileItem item in __UnknownSizedAnonymousBlocks)
            {
                item.SizeValue *= ClusterSize;
            }

            return ClusterSize;
        }

        /// <summary>
        /// Each noted directory record is reread. Index-root entries of file-name type are
        /// processed directly and give the index block size, which otherwise stays the NTFS default
        /// cluster size. The index blocks are then walked through FSBlock.ClusterSpace. Any failure
        /// drops only the rest of that record. Progress is set before the counter moves, so it
        /// peaks at 100*(n-1)/n.
        /// </summary>
        void __ProcessINDXBlocks(FSBlockBuilderParameters Params)
        {
            UInt32 ClusterSize = Params.FSBlock.DiskSpace.ClusterSize;
            Segment buff = new Segment((int)CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

            SetupActionAndIncrement("Scanning index blocks");

            UInt32 Cnt = 0;
            foreach (UInt32 EntryLocation in __SectorsOfMFTRecordsWithIndexBlocks)
            {
                UInt32 Ec = (UInt32)EntryLocation;
                if (IsStopping) break;

                EnterPausableSection();
                try
                {
                    ///byte offset
                    UInt64 RecordOffset = Ec;
                    RecordOffset *= ClusterSize;

                    //byte offset
                    Params.Context.Space.ReadData((UInt64)RecordOffset, (UInt32)buff.Size, buff);
                    NTFSFileEntry Entry = new NTFSFileEntry(buff, ClusterSize, true, CommonConstants.NTFS_MFT_REF_UNKNOWN);

                    UInt32 IndexBlockSize = CommonConstants.NTFS_DEFAULT_CLUSTER_SIZE;
                    //Наличие корня - указатель на то, что это директория
                    foreach (NTFSIndexRootAttr IndexRootAttr in Entry.EnumIndexRoots())
                    {
                        if (IndexRootAttr.AttrTypes == ATTR_TYPES.AT_FILE_NAME)
                        {
                            __ProcessIndexEntries(IndexRootAttr.EnumEntries());
                            IndexBlockSize = IndexRootAttr.IndexBlockSize;
                        }
                    }
                    foreach (NTFSIndexBlockAttr IndexBlockAttr in Entry.EnumIndexBlocks())
                    {
                        foreach (NTFSIndexBlock Block in IndexBlockAttr.EnumIndexBlocks(Params.FSBlock.ClusterSpace, IndexBlockSize, ClusterSize))
                        {
                            __ProcessIndexEntries(Block.EnumEntries());
                        }
                    }
                }
                catch
                {
                }
                LeavePausableSection();
                SetupPercent((UInt32)(100.0 * Cnt / __SectorsOfMFTRecordsWithIndexBlocks.Count));
                Cnt++;

            }

        }

        /// <summary>
        /// Directories that already have a parent, placed as ancestors by an earlier recursion, are
        /// skipped, as is the root itself. Those directly under the root are added there, and the
        /// rest go through __RecursiveAddWithParents.
        /// </summary>
        void __BuildDirectoryTree(FSBlockBuilderParameters Params)
        {
            SetupActionAndIncrement("Building directory tree");
            UInt32 Total = (UInt32)__MFTRefsByDirItem.Keys.Count;
            UInt32 Current = 0;

            foreach (FSDirectoryItem Item in __MFTRefsByDirItem.Keys)
            {
                if (IsStopping) return;

                EnterPausableSection();
                try
                {
                    if (Item.Parent == null)
                    {
                        if (((UInt64)Item.FSDependedTag & 0x0000FFFFFFFFFFFFUL) == 0x5)
                        {
                            //Do not process MFT_REF_ROOT
                            continue;
                        }
                        if (((UInt64)Item.FSDependedParentTag & 0x0000FFFFFFFFFFFFUL) == 0x5)
                        {
                            Params.FSBlock.AddItem(Item, Params.FSBlock.RootDirectory);
                        }
                        else
                        {
                            __RecursiveAddWithParents(Params.FSBlock, Item);
                        }
                    }
                }
                finally
                {
                    LeavePausableSection();
                }
                SetupPercent((UInt32)(Current * 100 / Total));
                Current++;
            }
        }

        /// <summary>
        /// Each file goes under the root when its parent reference names the root record, under the
        /// directory the block knows by that reference, or else under the lost folder. This relies
        /// on the directory tree from the previous stage.
        /// </summary>
        void __BuildFileRelations(FSBlockBuilderParameters Params)
        {
            SetupActionAndIncrement("Building file relations");
            UInt32 Total = (UInt32)__FileItems.Keys.Count;
            UInt32 Current = 0;

            foreach (FSFileItem Item in __FileItems.Keys)
            {
                if (IsStopping) return;

                EnterPausableSection();
                try
                {
                    UInt64 ParentRef = (UInt64)Item.FSDependedParentTag;
                    FSDirectoryItem Parent = Params.FSBlock.LostDirectory;
                    if ((ParentRef & 0x0000FFFFFFFFFFFFUL) == 0x5)
                    {
                        Parent = Params.FSBlock.RootDirectory;
                    }
                    else
                    {
                        FSDirectoryItem RealParent = Params.FSBlock.DirectoryItemByFSDependedTag(ParentRef);
                        if (RealParent != null)
                        {
                            Parent = RealParent;
                        }
                    }

                    Params.FSBlock.AddItem(Item, Parent);
                    SetupPercent((UInt32)(Current * 100 / Total));
                }
                finally
                {
                    LeavePausableSection();
                }
                Current++;
            }
            SetupPercent(100);
        }

        /// <summary>
        /// The stages run in this order because each reads what earlier ones collected: the cluster
        /// size needs the MFT counts, index blocks need the cluster space, and files need the
        /// directory tree. A stop during the MFT pass still sets up the cluster space.
        /// </summary>
        protected override void _BuilderThreadProc(FSBlockBuilderParameters Params)
        {
            __ProcessMFTEntries(Params);
            UInt32 ClusterSize = __DeterminePreferredClusterSize(Params);
            Params.FSBlock.InitClusterSpace(ClusterSize);
            if (IsStopping) return;
            __ProcessINDXBlocks(Params);
            if (IsStopping) return;
            __BuildDirectoryTree(Params);
            if (IsStopping) return;
            __BuildFileRelations(Params);
        }
    }
}
