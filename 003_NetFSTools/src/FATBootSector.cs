/*
 * Base class for FAT boot sectors. CreateFATBootSector classifies a raw sector with
 * FATStruc.DetermineFatType and builds the matching subclass, or returns null when the type cannot
 * be determined. NumberOfSectors stays zero until the caller invokes Initialize, which subclasses
 * override to pass their sector count to SetGeneralParameters; no constructor here calls it.
 */
namespace NetFSTools
{
    public class FATBootSector
    {
        long __NumberOfSectors;
        FATType __FATType;

        public static FATBootSector CreateFATBootSector(Segment bootSector)
        {
            // Placeholder only; DetermineFatType overwrites it whenever it returns true.
            FATStruc.EFatType fatType = FATStruc.EFatType.ftFAT12;

            if (!FATStruc.DetermineFatType(bootSector, ref fatType))
                return null;

            // Subclass constructors run their own validators and may still throw for a sector that
            // passed type detection.
            switch (fatType)
            {
                case FATStruc.EFatType.ftFAT12:
                    return new FAT12BootSector(bootSector);

                case FATStruc.EFatType.ftFAT16:
                    return new FAT16BootSector(bootSector);

                case FATStruc.EFatType.ftFAT32:
                    return new FAT32BootSector(bootSector);
            }

            return null;
        }

        public FATBootSector(FATType fatType)
        {
            __FATType = fatType;
        }

        /// <summary>
        /// Does nothing here, leaving NumberOfSectors at zero.
        /// </summary>
        public virtual void Initialize()
        {

        }

        protected void SetGeneralParameters(long numberOfSectors)
        {
            this.__NumberOfSectors = numberOfSectors;
        }

        public FATType FATType
        {
            get
            {
                return __FATType;
            }
        }

        public long NumberOfSectors
        {
            get
            {
                return __NumberOfSectors;
            }
        }
    }
}
