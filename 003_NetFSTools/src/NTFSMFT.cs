/*
 * Treats the master file table as an NTFS file of its own: its default data stream's extent list
 * maps MFT record numbers onto volume clusters, and records are read through that mapping. The
 * bootstrap constructor reads record 0 straight from the volume, falling back to the mirror
 * location. It merges that record and any extension records, then builds the mapped and linear MFT
 * spaces. ReadMFTEntry turns a record number into a byte offset in that linear space. EnumEntries
 * scans all records in order, EnumFiles assembles base records into NTFSFile objects, and a
 * handler decides whether errors stop either scan.
 */
using System;
using System.Collections.Generic;

namespace NetFSTools
{
    public class NTFSMFT : NTFSFile
    {
        public delegate bool MFTEnumExceptionHandler(NTFSException exc, UInt64 mft_ref);
        /// <summary>
        /// Raw volume clusters; __LinearVolumeSpace reads them by byte offset for the direct reads
        /// of the first records.
        /// </summary>
        private IClusterSpace __VolumeSpace;

        private UInt32 __MFTRecordSize;
        /// <summary>
        /// Maps MFT clusters to volume clusters; __LinearMFTSpace views it as one byte range, so
        /// record N starts at N times the record size.
        /// </summary>
        private MappedClusterSpace __MFTMappedSpace = null;
        private ClusterLinearizer __LinearVolumeSpace = null;
        private ClusterLinearizer __LinearMFTSpace = null;
        private UInt32 __SectorSize = 0;

        /// <summary>
        /// Builds the MFT view from a caller-supplied extent map without parsing any MFT record, so
        /// the inherited file data stays empty.
        /// </summary>
        public NTFSMFT(IClusterSpace VolumeSpace, UInt32 AMFTRecordSize, ExtentList Map, UInt32 SectorSize)
        {
            __VolumeSpace = VolumeSpace;
            __MFTRecordSize = AMFTRecordSize;
            __MFTMappedSpace = new MappedClusterSpace(VolumeSpace, Map);
            __LinearVolumeSpace = new ClusterLinearizer(VolumeSpace);
            __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);
            this.__SectorSize = SectorSize;
        }

        /// <summary>
        /// Like the previous constructor but with an empty extent map; no MFT record is parsed.
        /// </summary>
        public NTFSMFT(IClusterSpace VolumeSpace, UInt32 AMFTRecordSize, UInt32 SectorSize)
        {
            __VolumeSpace = VolumeSpace;
            __MFTRecordSize = AMFTRecordSize;
            __MFTMappedSpace = new MappedClusterSpace(VolumeSpace, new ExtentList());
            __LinearVolumeSpace = new ClusterLinearizer(VolumeSpace);
            __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);
            this.__SectorSize = SectorSize;
        }

        public NTFSMFT(IClusterSpace VolumeSpace, UInt32 AMFTRecordSize, UInt64 MFTStartCluster, UInt64 MFTMirrStartCluster, UInt32 SectorSize, bool FaultTolerant)                        
        {
            __VolumeSpace = VolumeSpace;
            __LinearVolumeSpace = new ClusterLinearizer(VolumeSpace);
            __MFTRecordSize = AMFTRecordSize;
            this.__SectorSize = SectorSize;

            UInt64 mftStartCluster = MFTStartCluster;
            NTFSFileEntry mftFileEntry = null;

            // Any failure reading or parsing record 0 at the primary location switches to the
            // mirror, and mftStartCluster keeps the location that worked for later direct reads.
            try
            {
                mftFileEntry = __ReadMFTBaseEntry(0, MFTStartCluster);
            }
            catch
            {
                mftStartCluster = MFTMirrStartCluster;
                try
                {
                    mftFileEntry = __ReadMFTBaseEntry(0, MFTMirrStartCluster);
                }
                catch (Exception exc)
                {
                    throw new NTFSException("Cannot initialize $MFT - origianl and mirror data damaged: " + exc.ToString());                    
                }
            }

            InitializeWithEntry(mftFileEntry, __VolumeSpace, FaultTolerant);
            
            // When record 0 alone carries the data stream, the mapping is built now so extension
            // records numbered 4 and above can be read through ReadMFTEntry.
            if (HasDefaultDataStream)
            {
                NTFSDataStreamDescriptor defDataDesc = this.DataDescriptorForName("");
                if (!(defDataDesc is NTFSBigDataStreamDescriptor))
                    throw new NTFSException("Invalid default data stream type for $MFT - is too small data stream");

                NTFSBigDataStreamDescriptor bigDataDesc = (NTFSBigDataStreamDescriptor)defDataDesc;

                __MFTMappedSpace = new MappedClusterSpace(__VolumeSpace, bigDataDesc.ExtentList);
                __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);
            }


            if (!IsCompletellyDefined)
            {
                // A single pass over the collected references. References below 4 are read
                // directly from the start cluster, so they can be read even while no mapping
                // exists.
                foreach (UInt64 mftRef in this.MFTRefs)
                {
                    if (!this.Entries.ContainsKey(mftRef))
                    {
                        try
                        {
                            NTFSFileEntry numEntry;
                            if (mftRef < 4)
                                numEntry = __ReadMFTBaseEntry(mftRef, mftStartCluster);
                            else
                            {
                                if (__MFTMappedSpace == null)
                                    throw new NTFSException("Cannot initialize $MFT - not enough data");

                                numEntry = this.ReadMFTEntry(mftRef);
                            }

                            this.InitializeWithEntry(numEntry, __VolumeSpace, FaultTolerant);
                        }
                        catch (Exception exc)
                        {
                            // In fault-tolerant mode a record that cannot be read or merged is
                            // skipped, and the file stays incomplete.
                            if (!FaultTolerant)
                                throw new NTFSException("Cannot initialize $MFT completelly: " + exc.ToString());
                        }
                    }
                }
            }


            // An incomplete $MFT is accepted only in fault-tolerant mode, but a missing default
            // data stream is fatal in either mode.
            if (!IsCompletellyDefined && !FaultTolerant)
                throw new NTFSException("Not enough data to completelly initialize $MFT");

            if (!HasDefaultDataStream)
                throw new NTFSException("$MFT was not completelly initialized - no default data stream found");

            // Builds the mapping here when the data stream only appeared in extension records.
            if (__MFTMappedSpace == null)
            {
                NTFSDataStreamDescriptor defDataDesc = this.DefaultDataStreamDescriptor;
                if (!(defDataDesc is NTFSBigDataStreamDescriptor))
                    throw new NTFSException("Invalid default data stream type for $MFT - is too small data stream. Stage#2.");

                NTFSBigDataStreamDescriptor bigDataDesc = (NTFSBigDataStreamDescriptor)defDataDesc;

                __MFTMappedSpace = new MappedClusterSpace(__VolumeSpace, bigDataDesc.ExtentList);
                __LinearMFTSpace = new ClusterLinearizer(__MFTMappedSpace);
            }         
        }

        /// <summary>
        /// Mapping length times cluster size, divided by record size; for example 256 × 4096 / 1024
        /// gives 1024 records. Integer division drops any partial record at the end.
        /// </summary>
        public UInt64 TotalMFTRecords
        {
            get
            {
                return __MFTMappedSpace.Mapping.MappingLength * __MFTMappedSpace.ClusterSize / __MFTRecordSize;
            }
        }

        public ExtentList MFTMap
        {
            get
            {
                return __MFTMappedSpace.Mapping;
            }
        }

        public UInt32 MFTRecordSize
        {
            get
            {
                return __MFTRecordSize;
            }
        }

        /// <summary>
        /// Masks off the upper 16 sequence bits of the reference and tests for record 5, the NTFS
        /// root directory.
        /// </summary>
        public bool IsRootDirEntry(UInt64 MFTRef)
        {
            return (MFTRef & 0xFFFFFFFFFFFFUL) == 5;
        }


        /// <summary>
        /// Reads records 0 to 3 straight from the volume, treating them as contiguous from
        /// StartCluster. Example: start cluster 4, 4096-byte clusters and record 2 of 1024 bytes
        /// give byte offset 16384 + 2048 = 18432.
        /// </summary>
        private NTFSFileEntry __ReadMFTBaseEntry(UInt64 MFTRef, UInt64 StartCluster)
        {
            UInt64 baseRef = MFTRef & 0xFFFFFFFFFFFFUL;
            if (baseRef >= 4)
                throw new Exception("Internal error: access for base MFT entry " + MFTRef);

            Segment numSeg = new Segment(__MFTRecordSize);

            __LinearVolumeSpace.ReadData(StartCluster * __VolumeSpace.ClusterSize+ (baseRef * __MFTRecordSize), __MFTRecordSize, numSeg);

            NTFSFileEntry numEntry = new NTFSFileEntry(numSeg, __SectorSize, false, baseRef);

            return numEntry;
        }

        /// <summary>
        /// Reads through the MFT mapping, so record N is at byte N times the record size in the
        /// linear MFT space, whatever clusters hold it. Sequence bits are masked off, and records
        /// at or beyond TotalMFTRecords are rejected.
        /// </summary>
        public NTFSFileEntry ReadMFTEntry(UInt64 MFTRef)
        {
            UInt64 baseRef = MFTRef & 0xFFFFFFFFFFFFUL;
            if (baseRef >= this.TotalMFTRecords)
                throw new NTFSException("Invalid MFT reference: " + MFTRef);

            Segment numSeg = new Segment(__MFTRecordSize);

            __LinearMFTSpace.ReadData(baseRef * __MFTRecordSize, __MFTRecordSize, numSeg);

            NTFSFileEntry numEntry = new NTFSFileEntry(numSeg, __SectorSize, false, baseRef);

            return numEntry;
        }

        public bool IsRootDirDescriptor(UInt64 mft_ref)
        {
            if ((mft_ref & 0xFFFFFFFFFFFFUL) == 5)
                return true;

            return false;
        }


        /// <summary>
        /// Handler that ignores every error and keeps scanning.
        /// </summary>
        public static bool MFTEnumTolerantHandler(NTFSException exc, UInt64 mft_ref)
        {
            return true;
        }

        /// <summary>
        /// Same as the silent handler, but prints the record reference and message first.
        /// </summary>
        public static bool MFTEnumTolerantConsoleHandler(NTFSException exc, UInt64 mft_ref)
        {
            Console.WriteLine("NTFS MFT scanning error at[" + mft_ref + "]: " + exc.Message);
            return true;
        }

        /// <summary>
        /// Lazily scans records from 0 upward. An NTFSException goes to Handler: true skips the
        /// record and continues, false ends the enumeration, and with no handler the exception is
        /// rethrown. Other exception types are not caught.
        /// </summary>
        public IEnumerable<NTFSFileEntry> EnumEntries(MFTEnumExceptionHandler Handler)
        {
            UInt64 scannedRef = 0;
            while (scannedRef < this.TotalMFTRecords)
            {
                NTFSFileEntry scanEntry = null;

                try
                {
                    scanEntry = this.ReadMFTEntry(scannedRef);
                }
                catch (NTFSException exc)
                {
                    if (Handler != null)
                    {
                        if (!Handler(exc, scannedRef))
                            break;
                    }
                    else
                        throw exc;
                }

                if (scanEntry != null)
                    yield return scanEntry;

                scannedRef++;
            }
        }

        /// <summary>
        /// Yields only base records, each assembled through Initialize with the file system's space
        /// and MFT, so extension records are read again from disk. Assembly errors go to Handler
        /// with the same continue-or-stop meaning as in EnumEntries.
        /// </summary>
        public IEnumerable<NTFSFile> EnumFiles(MFTEnumExceptionHandler Handler, NTFS_FS FileSystem)
        {
            foreach (NTFSFileEntry fEnt in EnumEntries(Handler))
            {
                if (fEnt.IsBaseEntry)
                {
                    NTFSFile mFile = null;

                    try
                    {
                        mFile = new NTFSFile();
                        mFile.Initialize(fEnt, FileSystem.Space, FileSystem.MFT);
                    }
                    catch (NTFSException exc)
                    {
                        // A file that could not be assembled is never yielded.
                        mFile = null;
                        if (Handler != null)
                        {
                            if (!Handler(exc, fEnt.MFTRef))
                                break;
                        }
                        else
                            throw exc;
                    }

                    if (mFile != null)
                        yield return mFile;
                }
            }
        }
    }
}
