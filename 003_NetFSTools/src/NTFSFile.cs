/*
 * Assembles one file from one or more MFT entries into a single object holding its file names,
 * standard information, attribute lists, index roots, index allocations and named data streams.
 * Initialize takes the base entry and parses it through InitializeWithEntry. It then follows the
 * MFT references gathered from attribute lists to read and merge extension entries until every
 * referenced entry is present. Data attributes become stream descriptors keyed by name: resident
 * ones point into the entry's own buffer, while non-resident ones collect extents across entries.
 * DataStreamDescToLinearSpace and EnumDataStreams turn those descriptors into byte-addressable
 * spaces over the volume.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools
{
    public class NTFSFile: IFSFile
    {
        private List<NTFSFileNameAttr>                  __FileNames = new List<NTFSFileNameAttr>();
        private List<NTFSStdInfoAttr>                   __StdInfos = new List<NTFSStdInfoAttr>();
        /// <summary>
        /// Keyed by stream name, but a name collision tolerated in fault-tolerant mode is stored
        /// under a fresh GUID string, so keys are not always real stream names.
        /// </summary>
        private Dictionary<string, NTFSDataStreamDescriptor>           __StreamDescriptors = new Dictionary<string, NTFSDataStreamDescriptor>();
        /// <summary>
        /// Every entry merged so far, base entry included, keyed by record number with the sequence
        /// bits masked off.
        /// </summary>
        private Dictionary<UInt64, NTFSFileEntry>            __Entries = new Dictionary<ulong, NTFSFileEntry>();
        /// <summary>
        /// Set by the first call to InitializeWithEntry and not replaced afterwards.
        /// </summary>
        private NTFSFileEntry                                __BaseEntry = null;
        private List<NTFSIndexRootAttr>                 __IndexRoots = new List<NTFSIndexRootAttr>();
        private List<NTFSIndexBlockAttr>                __IndexBlocks = new List<NTFSIndexBlockAttr>();
        private List<NTFSAttrListAttr>                  __AttrLists = new List<NTFSAttrListAttr>();
        /// <summary>
        /// Distinct MFT references read from every attribute list seen so far; IsCompletellyDefined
        /// checks each against the keys of Entries.
        /// </summary>
        private List<UInt64>                            __MFTRefs = new List<UInt64>();

        /// <summary>
        /// Requires a base entry. Parsing here runs with fault tolerance off, so a duplicate stream
        /// or an unreadable attribute list throws.
        /// </summary>
        public void Initialize(NTFSFileEntry Entry, IClusterSpace VolumeSpace, NTFSMFT MFT)
        {
            if (!Entry.IsBaseEntry)
                throw new NTFSException("NTFSFile initialization error: non base entry initialization");

            InitializeWithEntry(Entry, VolumeSpace, false);

            // Makes up to four passes, because an extension entry read in one pass can carry its
            // own attribute list and add references that only the next pass picks up.
            int repeats = 0;
            while (repeats < 4)
            {
                if (!IsCompletellyDefined)
                {
                    // Iterates over a copy because InitializeWithEntry appends to MFTRefs while
                    // this loop runs, which would invalidate an enumerator over the live list.
                    foreach (UInt64 addMftRef in MFTRefs.ToArray())
                    {
                        if (!__Entries.ContainsKey(addMftRef))
                        {
                            NTFSFileEntry addFileEntry = MFT.ReadMFTEntry(addMftRef);
                            // An extension entry must not be a base entry and must point back, by
                            // record number without sequence bits, to the base entry being
                            // assembled; otherwise the whole initialization fails.
                            if (addFileEntry.IsBaseEntry || (addFileEntry.BaseMFTRef & CommonConstants.NTFS_MFT_REF_MASK) != (Entry.MFTRef & CommonConstants.NTFS_MFT_REF_MASK))
                                throw new NTFSException("Cannot initialize file object: some slave MFT records out of date");

                            InitializeWithEntry(addFileEntry, VolumeSpace, false);
                        }
                    }
                }

                if (IsCompletellyDefined)
                    break;

                repeats += 1;
            }

            // Reached only when all four passes ended incomplete; a break on the last pass leaves
            // repeats at 3.
            if (repeats >= 4)
                throw new NTFSException("internal error: cannot completelly initialize NTFS file");
        }

        public IEnumerable<NTFSAttrListAttr> EnumAttrLists()
        {
            foreach (NTFSAttrListAttr attr_l in __AttrLists)
                yield return attr_l;
        }


        public IEnumerable<NTFSIndexRootAttr> EnumIndexRootsForName(string Name)
        {
            foreach (NTFSIndexRootAttr root in __IndexRoots)
            {
                if (root.Transport.Name == Name)
                    yield return root;
            }
        }

        public IEnumerable<NTFSIndexBlockAttr> EnumIndexBlocksForName(string Name)
        {
            foreach (NTFSIndexBlockAttr ib in __IndexBlocks)
            {
                if (ib.Name == Name)
                    yield return ib;
            }
        }

        /// <summary>
        /// This and the following collection properties return the live fields, so changes made by
        /// callers alter this object's state.
        /// </summary>
        public Dictionary<string, NTFSDataStreamDescriptor> StreamDescriptors
        {
            get
            {
                return __StreamDescriptors;
            }
        }

        public Dictionary<UInt64, NTFSFileEntry> Entries
        {
            get
            {
                return __Entries;
            }
        }

        public NTFSFileEntry BaseEntry
        {
            get
            {
                return __BaseEntry;
            }
        }

        public List<NTFSFileNameAttr> FileNames
        {
            get
            {
                return __FileNames;
            }
        }

        public List<NTFSStdInfoAttr> StdInfos
        {
            get
            {
                return __StdInfos;
            }
        }

        public List<NTFSIndexRootAttr> IndexRoots
        {
            get
            {
                return __IndexRoots;
            }
        }

        public List<NTFSIndexBlockAttr> IndexBlocks
        {
            get
            {
                return __IndexBlocks;
            }
        }

        public NTFSFile()
        {
        }

        /// <summary>
        /// Small descriptors already hold their bytes as a segment of the entry buffer and are
        /// returned directly. Big ones are mapped from stream clusters to volume clusters through
        /// their extent list, via a decompressing space when compressed, then linearized and
        /// limited to the stream's Size.
        /// </summary>
        public ILinearSpace DataStreamDescToLinearSpace(IClusterSpace VolumeSpace, NTFSDataStreamDescriptor desc)
        {
            if (desc is NTFSSmallDataStreamDescriptor)
                return (desc as NTFSSmallDataStreamDescriptor).Segment;

            if (desc is NTFSBigDataStreamDescriptor)
            {
                NTFSBigDataStreamDescriptor desc_big = desc as NTFSBigDataStreamDescriptor;
                IClusterSpace stream_space;
                if (desc_big.IsCompressed)
                    stream_space = new NTFSCompressedSpace(VolumeSpace, desc_big.ExtentList, desc_big.CompressionUnit);
                else
                    stream_space = new MappedClusterSpace(VolumeSpace, desc_big.ExtentList);
                ILinearSpace l_space = new ClusterLinearizer(stream_space, desc_big.Size);

                return l_space;
            }

            throw new Exception("Internal error: unknown data stream descriptor type - " + desc.GetType().ToString());
        }

        /// <summary>
        /// Lazily yields one linear space per descriptor in dictionary order, including streams
        /// stored under generated GUID names.
        /// </summary>
        public IEnumerable<ILinearSpace> EnumDataStreams(IClusterSpace Space)
        {
            foreach (NTFSDataStreamDescriptor desc in __StreamDescriptors.Values)
            {
                yield return DataStreamDescToLinearSpace(Space, desc);
            }
        }

        public int DataStreamCount
        {
            get
            {
                return __StreamDescriptors.Count;
            }
        }

        public IEnumerable<IFileNameInfo> EnumFileNames()
        {
            foreach (NTFSFileNameAttr fna in __FileNames)
                yield return fna;
        }

        public bool HasFileName(string FileName)
        {
            foreach (NTFSFileNameAttr attr in __FileNames)
                if (attr.FileName == FileName)
                    return true;

            return false;
        }

        /// <summary>
        /// The base entry's MFT reference boxed as an object, or null before any entry has been
        /// merged.
        /// </summary>
        public object Descriptor
        {
            get
            {
                if (__BaseEntry != null)
                    return __BaseEntry.MFTRef;

                return null;
            }
        }

        /// <summary>
        /// Merges one entry's attributes into this object. Whichever entry is passed first becomes
        /// BaseEntry, which is why Initialize passes the base entry before any extension entry.
        /// FaultTolerant decides whether conflicting or unreadable attributes throw or are set
        /// aside.
        /// </summary>
        public void InitializeWithEntry(NTFSFileEntry Entry, IClusterSpace VolumeSpace, bool FaultTolerant)
        {
            // Only one base entry is allowed per object; a second one is rejected.
            if (Entry.IsBaseEntry && __BaseEntry != null)
                throw new NTFSException("Base entry already defined for file object");

            foreach (NTFSResidentTransport transport in Entry.Residents)
            {
                switch (transport.Type)
                {
                    case ATTR_TYPES.AT_FILE_NAME:
                        {
                            // The value offset is added to the attribute's own offset in the entry
                            // to locate the value bytes; the entry's MFTRef is kept with the name.
                            NTFSFileNameAttr fn = new NTFSFileNameAttr(Entry.Segment, transport.Offset + transport.ValueOffset, transport.ValueLength, Entry.MFTRef);
                            __FileNames.Add(fn);
                        }; break;
                    case ATTR_TYPES.AT_STANDARD_INFORMATION:
                        {
                            NTFSStdInfoAttr si = new NTFSStdInfoAttr(Entry.Segment, transport.Offset + transport.ValueOffset, transport.ValueLength);
                            __StdInfos.Add(si);
                        }; break;
                    case ATTR_TYPES.AT_ATTRIBUTE_LIST:
                        {
                            NTFSAttrListAttr al = new NTFSAttrListAttr(Entry.Segment, transport.Offset + transport.ValueOffset, transport.ValueLength);
                            __AttrLists.Add(al);
                            // Each listed reference is added once, so duplicates across several
                            // attribute lists are dropped.
                            foreach (var mftRef in al)
                            {
                                if (!__MFTRefs.Contains(mftRef.MFTReference))
                                    __MFTRefs.Add(mftRef.MFTReference);
                            }
                        }; break;
                    case ATTR_TYPES.AT_DATA:
                        {
                            NTFSSmallDataStreamDescriptor fd_var = new NTFSSmallDataStreamDescriptor(transport.Name, new Segment(Entry.Segment, transport.Offset + transport.ValueOffset, transport.ValueLength), false);
                            // A resident data attribute whose name is already present throws,
                            // unless fault tolerant; in that case it is kept under a random GUID
                            // key so neither copy is lost.
                            if (__StreamDescriptors.ContainsKey(transport.Name))
                            {
                                if (FaultTolerant)
                                    __StreamDescriptors[Guid.NewGuid().ToString()] = fd_var as NTFSDataStreamDescriptor;
                                else
                                    throw new NTFSException("File descriptor already contains stream with name " + transport.Name);
                            }
                            else
                                __StreamDescriptors[transport.Name] = fd_var as NTFSDataStreamDescriptor;
                        }; break;
                    case ATTR_TYPES.AT_INDEX_ROOT:
                        {
                            NTFSIndexRootAttr ir = new NTFSIndexRootAttr(Entry.Segment, transport.Offset + transport.ValueOffset, transport.ValueLength, transport);
                            __IndexRoots.Add(ir);
                        }; break;
                }
            }

            foreach (var transport in Entry.NonResidents)
            {
                switch (transport.Type)
                {
                    case ATTR_TYPES.AT_ATTRIBUTE_LIST:
                        // The whole branch is guarded: in fault-tolerant mode a bad list,
                        // including one over the size cap, is skipped and its references are not
                        // added.
                        try
                        {
                            // Caps the list at 0x40000 bytes (256 KiB) before reading it from
                            // disk.
                            if (transport.DataSize > 0x40000)
                                throw new NTFSException("Invalid AttrList attribute length: " + transport.DataSize);

                            IClusterSpace attrLstListSpace = new MappedClusterSpace(VolumeSpace, transport.Extents);

                            // Reads the non-resident list by mapping its extents onto the volume
                            // and limiting the linear view to DataSize bytes.
                            ILinearSpace attrLstSpace = new ClusterLinearizer(attrLstListSpace, transport.DataSize);
                            NTFSAttrListAttr al = new NTFSAttrListAttr(attrLstSpace, 0, (UInt32)transport.DataSize);
                            __AttrLists.Add(al);
                            foreach (var mftRef in al)
                            {
                                if (!__MFTRefs.Contains(mftRef.MFTReference))
                                    __MFTRefs.Add(mftRef.MFTReference);
                            }
                        }
                        catch
                        {
                            if (!FaultTolerant)
                                throw;
                        }
                        break;

                    case ATTR_TYPES.AT_DATA:
                        {
                            string instanceName = transport.Name;
                            NTFSBigDataStreamDescriptor desc_maybe = null;
                            // A non-resident data stream can be split over several entries, each
                            // carrying a run of its extents, so an existing big descriptor of the
                            // same name is extended rather than replaced.
                            if (__StreamDescriptors.ContainsKey(instanceName))
                            {
                                NTFSDataStreamDescriptor desc = __StreamDescriptors[instanceName];
                                // A resident descriptor with this name conflicts; in
                                // fault-tolerant mode the non-resident stream gets its own
                                // GUID-named descriptor.
                                if (!(desc is NTFSBigDataStreamDescriptor))
                                {
                                    if (!FaultTolerant)
                                        throw new NTFSException("Different data-streams with same name");

                                    instanceName = Guid.NewGuid().ToString();
                                    desc_maybe = new NTFSBigDataStreamDescriptor(instanceName);
                                    // Compression is recorded only when a descriptor is created,
                                    // from the first transport seen; later transports add extents
                                    // but do not change it.
                                    if (transport.IsCompressed)
                                        desc_maybe.MarkAsCompressed(transport.CompressionUnit);

                                    __StreamDescriptors[instanceName] = desc_maybe as NTFSDataStreamDescriptor;
                                }
                                else
                                {
                                    desc_maybe = desc as NTFSBigDataStreamDescriptor;
                                }

                            }
                            else
                            {
                                desc_maybe = new NTFSBigDataStreamDescriptor(instanceName);
                                if (transport.IsCompressed)
                                    desc_maybe.MarkAsCompressed(transport.CompressionUnit);

                                __StreamDescriptors[instanceName] = desc_maybe as NTFSDataStreamDescriptor;

                            }
                            desc_maybe.ExtendWithTransport(transport);
                        }; break;
                    case ATTR_TYPES.AT_INDEX_ALLOCATION:
                        {
                            NTFSIndexBlockAttr ua = new NTFSIndexBlockAttr(transport);
                            __IndexBlocks.Add(ua);
                        }; break;
                }
            }

            if (__BaseEntry == null)
                __BaseEntry = Entry;

            // Keyed by the record number without the sequence bits, as the attribute lists give
            // the references in MFTRefs.
            __Entries[Entry.MFTRef & CommonConstants.NTFS_MFT_REF_MASK] = Entry;
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown name.
        /// </summary>
        public NTFSDataStreamDescriptor DataDescriptorForName(string Name)
        {
            if (__StreamDescriptors.ContainsKey(Name))
                return __StreamDescriptors[Name];

            return null;
        }

        public bool HasDataStreamDescriptor(string Name)
        {
            return __StreamDescriptors.ContainsKey(Name);
        }

        public bool HasDefaultDataStream
        {
            get
            {
                return __StreamDescriptors.ContainsKey("");
            }
        }

        public NTFSDataStreamDescriptor DefaultDataStreamDescriptor
        {
            get
            {
                return DataDescriptorForName("");
            }
        }

        /// <summary>
        /// False until an entry has been merged; after that, true once every reference collected
        /// from attribute lists has a matching key in Entries. A file without an attribute list has
        /// no references, so it is complete as soon as its base entry is in.
        /// </summary>
        public bool IsCompletellyDefined
        {
            get
            {
                if (__BaseEntry == null)
                    return false;

                foreach (UInt64 mftRef in __MFTRefs)
                {
                    if (!__Entries.ContainsKey(mftRef))
                        return false;
                }

                return true;
            }
        }

        public List<UInt64> MFTRefs
        {
            get
            {
                return __MFTRefs;
            }
        }
    }
}
