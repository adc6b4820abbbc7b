using System;


namespace NetFSTools
{
    public class FAT12BootSector : FATBootSector
    {
        public FAT12BootSector(Segment bootSector) : base(FATType.FAT12)
        {
            if (!IsValid(bootSector))
                throw new Exception("Boot sector is not a valid FAT12 boot sector");
        }

        /// <summary>
        /// Reports zero sectors rather than reading the boot sector.
        /// </summary>
        public override void Initialize()
        {
            SetGeneralParameters(0);
        }

        /// <summary>
        /// Always false, so the constructor above always throws and CreateFATBootSector never
        /// yields a FAT12 instance.
        /// </summary>
        public static bool IsValid(Segment bootSector)
        {
            return false;
        }
    }
}
