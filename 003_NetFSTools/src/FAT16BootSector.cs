/*
 * Wraps a raw boot sector buffer as a FAT16 boot sector. The constructor refuses a buffer that
 * IsValid rejects through the FAT16 validator, then copies its bytes into the FAT16 structure.
 * Initialize must run afterwards and hands the base class the sectors count, or large_sectors when
 * sectors is zero.
 */
using System;

namespace NetFSTools
{
    public class FAT16BootSector : FATBootSector
    {
        FATStruc.SFAT16BootSector __FAT16BootSector;

        public FAT16BootSector (Segment bootSector) : base (FATType.FAT16)
        {
            if (!IsValid (bootSector))
            {
                throw new Exception ("Boot sector is not a valid FAT16 boot sector");
            }
            // PtrToStructure builds a managed copy, so later changes to the segment's bytes are
            // not seen here.
            __FAT16BootSector = (FATStruc.SFAT16BootSector) System.Runtime.InteropServices.Marshal.PtrToStructure (bootSector.Data, typeof (FATStruc.SFAT16BootSector));
        }

        public static bool IsValid (Segment bootSector)
        {
            FAT16BootSectorValidator tValidator = new FAT16BootSectorValidator();
            uint tRes = 0;
            // Invalid counts as failure; any other result counts as valid.
            if (tValidator.Validate (bootSector, null, ref tRes) == EStructureValidationStatus.Invalid)
            {
                return (false);
            }
            return (true);
        }

        public override void Initialize ()
        {
            if (__FAT16BootSector.bpb.sectors != 0)
            {
                SetGeneralParameters (__FAT16BootSector.bpb.sectors);
            }
            else
            {
                SetGeneralParameters (__FAT16BootSector.bpb.large_sectors);
            }
        }
    }
}
