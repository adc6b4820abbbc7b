/*
 * Recognises NTFS file records in scanned data and reports what a record found in a larger buffer
 * describes, so the scanner can jump to its content. Validate is a cheap header test.
 * GetFileBaseInformation parses the record fully and derives its name, flags, and the byte address
 * of its data or index. It also chooses which of the context's validators should check that
 * content, copying each record into one static buffer shared by every instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace NetFSTools
{
    [Serializable()]
    public class MFTRecordValidator : FSStructureValidator, IFileInformationProvider
    {
        public MFTRecordValidator() { }

        public MFTRecordValidator(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) { }

        /// <summary>
        /// The magic must pass is_valid_mft_magic and be neither zero nor the index-record magic,
        /// which INDXRecordValidator handles. The 16-bit value at offset 20 and the 32-bit value at
        /// offset 24 must be multiples of 8. TagValue is set only on success, from the 16-bit value
        /// at offset 6.
        /// </summary>
        unsafe public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
        {
            NTFS_RECORD_TYPES type = (NTFS_RECORD_TYPES)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data);
            if (!NTFSFileEntry.is_valid_mft_magic(type))
            {
                return EStructureValidationStatus.Invalid;
            }
            
            // magic == 0 или magic 'INDX'
            if ((type == 0) || (type == NTFS_RECORD_TYPES.magic_INDX)) 
            {
                return EStructureValidationStatus.Invalid;
            }

            UInt16 SeqPtrForUpdate = (UInt16) System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data, 20);
            if ((SeqPtrForUpdate & 7) != 0) return EStructureValidationStatus.Invalid;

            UInt32 AllocatedLength = (UInt32) System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 24);
            if ((AllocatedLength & 7) > 0) return EStructureValidationStatus.Invalid;

            TagValue = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt16(Data.Data,6);
                        
            return EStructureValidationStatus.LooksLike;
        }

        public override EStructureClass Class
        {
            get
            {
                return EStructureClass.NTFS;
            }
        }

        public override EStructureComplexity Complexity
        {
            get
            {
                return EStructureComplexity.Medium;
            }
        }

        /// <summary>
        /// Record-sized buffer reused by every call, so calls must not overlap.
        /// </summary>
        internal static Segment __StructureSegment = new Segment((int)CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE);

        /// <summary>
        /// Returns false when the record does not fit or parsing throws, and true otherwise, even
        /// when the cluster size or name cannot be found. In those cases only SkipBytes and the two
        /// flags are set, and the other outputs keep their values. The fit test is strict, so a
        /// record ending exactly at the buffer's end is refused.
        /// </summary>
        public Boolean GetFileBaseInformation(Segment StructureContainingBuffer, UInt32 StructureOffset, FSScannerContext Context,
            ref Boolean IsDirectory, ref Boolean IsDeleted, ref String FileName, 
            ref UInt64 FileStartAbsoluteAddress, ref UInt32 ClusterSize, ref UInt32 SkipBytes, 
            ref Int32 PreferredValidatorIndex)
        {
            IList<FSStructureValidator> Validators =  Context.Validators;
            if (StructureOffset + CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE < StructureContainingBuffer.Size)
            {
                bool retv = true;
                try
                {
                    StructureContainingBuffer.ReadData(StructureOffset, CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE, __StructureSegment);
                    NTFSFileEntry fe = new NTFSFileEntry(
                        __StructureSegment,
                        Context.SectorSize,
                        false,
                        CommonConstants.NTFS_MFT_REF_UNKNOWN);

                    SkipBytes = CommonConstants.NTFS_DEFAULT_MFT_ENTRY_SIZE;
                    IsDeleted = fe.IsDeleted;
                    IsDirectory = fe.IsDirectoryEntry;

                    if (!IsDeleted)
                    {
                        ClusterSize = fe.DetermineClusterSize();
                        if (ClusterSize != CommonConstants.CLUSTER_SIZE_UNKNOWN)
                        {
                            FileName = fe.DetermineFileName();

                            if (FileName != null)
                            {
                                if (!IsDirectory)
                                {
                                    // The byte address is the data start cluster times the cluster
                                    // size; cluster 100 at 4096 bytes gives 409600. The first
                                    // signature validator whose extension check accepts the name
                                    // is preferred. With no match, PreferredValidatorIndex is left
                                    // unchanged.
                                    FileStartAbsoluteAddress = (UInt64)fe.DetermineDataStartCluster() * ClusterSize;
                                    for (Int32 i = 0; i < Validators.Count; i++)
                                    {
                                        FSStructureValidator validator = Validators[i];
                                        if (validator is BaseFileSignatureValidator)
                                        {
                                            BaseFileSignatureValidator bval = (BaseFileSignatureValidator)validator;
                                            bool suits = bval.CheckFileNameExtension(FileName);
                                            if (suits)
                                            {
                                                PreferredValidatorIndex = i;
                                                break;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Directories point at their first index block instead, and
                                    // the first INDXRecordValidator in the list is preferred.
                                    FileStartAbsoluteAddress = (UInt64)fe.DetermineINDXStartCluster() * ClusterSize;
                                    for (Int32 i = 0; i < Validators.Count; i++)
                                    {
                                        FSStructureValidator validator = Validators[i];
                                        if (validator is INDXRecordValidator)
                                        {
                                            PreferredValidatorIndex = i;
                                            break;
                                        }
                                    }
                                }
                            }
                        }                        
                    }
                    GC.SuppressFinalize(fe);
                }
                catch
                {
                    retv = false;
                }

                return retv;
            }

            return false;
        }
    }
}
