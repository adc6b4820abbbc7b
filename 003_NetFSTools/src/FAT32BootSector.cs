using System;
using System.Runtime.InteropServices;


namespace NetFSTools
{
    /// <summary>
    /// Descripbes a FAT32 file system's boot sector.
    /// </summary>
    public class FAT32BootSector : FATBootSector
    {
        // This structure is populated during class instance creation,
        // after the initial declaration from the raw data passed to the constructor.
        FATStruc.SFAT32BootSector __FAT32BootSector;

        /// <summary>
        /// Initializes the <c>FAT32BootSector</c> instance from the provided source sector.
        /// The <b>boot sector has to be FAT32-format-only</b> one in order for this call to succeed.
        /// </summary>
        /// <param name="bootSector">Sector to be interpreted as FAT32 boot sector.</param>
        public FAT32BootSector(Segment bootSector) : 
            base(FATType.FAT32)
        {
            if (!IsValid(bootSector))
                throw new Exception("Specified FAT32 boot sector is not valid");

            // Read the boot sector data into our structure.
            this.__FAT32BootSector = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(bootSector.Data, typeof(FATStruc.SFAT32BootSector));
        }

        /// <summary>
        /// Checks the provided boot sector and returns <c>true</c>, if the
        /// boot sector has been successfully determined to be valid.
        /// </summary>
        public static bool IsValid(Segment bootSector)
        {
            FAT32BootSectorValidator v = new FAT32BootSectorValidator();
            uint offs = 0;
            // Only Invalid is refused; any other validator result is accepted.
            return (v.Validate(bootSector, null, ref offs) != EStructureValidationStatus.Invalid);
        }

        /// <inheritdoc />
        public override void Initialize()
        {
            // A zero 16-bit sector count means the 32-bit large_sectors field holds the total.
            if (__FAT32BootSector.bpb.sectors != 0)
                SetGeneralParameters(__FAT32BootSector.bpb.sectors);
            else
                SetGeneralParameters(__FAT32BootSector.bpb.large_sectors);
        }
    }
}
