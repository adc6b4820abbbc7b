/*
 * Holds an abstract base for directory structure validators and one concrete check on a buffer's
 * start. The check decides from its magic and three length fields whether the buffer starts with
 * an NTFS index record, and never reports more than LooksLike.
 */
using System;

namespace NetFSTools
{
    public
        abstract class DirectoryValidator : FSStructureValidator
    {
        protected DirectoryValidator() { }
    }

    [Serializable()]
    public class INDXRecordValidator : DirectoryValidator
    {
        public INDXRecordValidator() { }

        /// <summary>
        /// Serialization constructor; the validator keeps no state, so info and context are
        /// ignored.
        /// </summary>
        public INDXRecordValidator(
            System.Runtime.Serialization.SerializationInfo info, 
            System.Runtime.Serialization.StreamingContext context) { }

        /// <summary>
        /// Reads the header through the raw pointer Data.Data, so the segment must hold at least 36
        /// bytes. The 32-bit values at offsets 24, 28 and 32 must each be multiples of 8. TagValue
        /// is written only on success, from the 16-bit value at offset 6; on Invalid the caller's
        /// value is left as it was.
        /// </summary>
        unsafe public override EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref UInt32 TagValue)
        {
            NTFS_RECORD_TYPES type = (NTFS_RECORD_TYPES) System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data);
            if (type != NTFS_RECORD_TYPES.magic_INDX)
            {
                return EStructureValidationStatus.Invalid;
            }

            UInt32 AllocatedLength = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 24);
            if ((AllocatedLength & 7) > 0) return EStructureValidationStatus.Invalid;

            UInt32 RealLength = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 28);
            if ((RealLength & 7) > 0) return EStructureValidationStatus.Invalid;

            UInt32 InsertedBlockLength = (UInt32)System.Runtime.InteropServices.Marshal.ReadInt32(Data.Data, 32);
            if ((InsertedBlockLength & 7) > 0) return EStructureValidationStatus.Invalid;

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
                return EStructureComplexity.Hard;
            }
        }

    }
}
