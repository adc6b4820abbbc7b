/*
 * Parses a FAT12 boot sector with the FAT16 structure layout once a validator has accepted it, and
 * on Initialize records the total sector count in the base class.
 */
using System;


namespace NetFSTools
{
    public class FAT12BootSector : FATBootSector
    {
        FATStruc.SFAT16BootSector __FAT12BootSector;

        public FAT12BootSector(Segment bootSector) : base(FATType.FAT12)
        {
            // Validation runs before any bytes are marshalled, so a rejected sector throws and no
            // object is built.
            if (!IsValid(bootSector))
                throw new Exception("Boot sector is not a valid FAT12 boot sector");
            __FAT12BootSector = (FATStruc.SFAT16BootSector)System.Runtime.InteropServices.Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT16BootSector));
        }

        /// <summary>
        /// FAT12 shares the FAT16 layout of the boot sector.
        /// </summary>
        public override void Initialize()
        {
            // A zero 16-bit sector count means the total is held in the 32-bit large_sectors
            // field.
            if (__FAT12BootSector.bpb.sectors != 0)
                SetGeneralParameters(__FAT12BootSector.bpb.sectors);
            else
                SetGeneralParameters(__FAT12BootSector.bpb.large_sectors);
        }

        public static bool IsValid(Segment bootSector)
        {
            // Receives the validator's offset output, which is discarded; only an Invalid result
            // is refused.
            uint tRes = 0;
            return new FAT12BootSectorValidator().Validate(bootSector, null, ref tRes) != EStructureValidationStatus.Invalid;
        }
    }
}
