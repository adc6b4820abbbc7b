/*
 * Describes an ATA drive, either from values passed in or, through the IdSector constructor, from
 * its 512-byte IDENTIFY data. That constructor copies the structure into unmanaged memory, reads
 * 16-bit words at fixed byte offsets to get LBA support, capacity and security lock state,
 * rebuilds the byte-swapped text fields, and frees the memory on every path. Every value is fixed
 * at construction and exposed through read-only properties, except HPASupported, which tests the
 * stored IdSector on each call.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;


namespace NetFSTools
{
    public class ATADeviceInfo
    {
        /// <summary>
        /// These defaults give a parameterless instance empty strings, no LBA support, zero
        /// capacity and the lsUnknown lock state.
        /// </summary>
        string __Model = "";
        string __Serial = "";
        string __Firmware = "";

        bool __LBA28Supported = false,
             __LBA48Supported = false;

        uint __SectorSize = 0;
        ulong __SectorCount = 0;

        LockedStatus __LockedStatus = LockedStatus.lsUnknown;

        /// <summary>
        /// Set only by the IdSector constructor; the other constructors leave it at its default
        /// value, which IdSector and HPASupported then report.
        /// </summary>
        IdSector idSector;

        public ATADeviceInfo()
        {
        }

        public ATADeviceInfo(string model, string serial, string firmware, bool lba28, bool lba48, uint sectorSize, ulong sectorCount, LockedStatus lockedStatus)
        {
            __Model = model;
            __Serial = serial;
            __Firmware = firmware;

            __LBA28Supported = lba28;
            __LBA48Supported = lba48;
            __SectorSize = sectorSize;
            __SectorCount = sectorCount;
            __LockedStatus = lockedStatus;
        }

        public ATADeviceInfo(IdSector Passport)
        {
            idSector = Passport;

            // The offsets read below are byte offsets, twice the IDENTIFY word number: 98 is word
            // 49, 166 word 83, 120 and 122 words 60 and 61, 200 to 206 words 100 to 103, and 256
            // word 128.
            IntPtr ptr = Marshal.AllocHGlobal(512);

            try
            {
                // fDeleteOld is false because the freshly allocated block holds no earlier
                // structure to release.
                Marshal.StructureToPtr(Passport, ptr, false);

                // Word 49 bit 9 flags LBA support, and word 83 bit 10 flags the 48-bit address
                // feature set.
                __LBA28Supported = (Marshal.ReadInt16(ptr, 98) & 0x200) == 0x200;
                __LBA48Supported = (Marshal.ReadInt16(ptr, 166) & 0x400) == 0x400;

                if (__LBA28Supported)
                {
                    // ReadInt16 is signed, so each word is cast to ushort before widening; without
                    // the cast a word of 0xFFFF would sign-extend instead of adding 65535.
                    unchecked
                    {
                        __SectorCount = (ushort)Marshal.ReadInt16(ptr, 122);
                        __SectorCount <<= 16;
                        // The 28-bit count spans word 61 (high) and word 60 (low): 0x0001 and
                        // 0x2000 give 0x12000, which is 73728 sectors.
                        __SectorCount += (ushort)Marshal.ReadInt16(ptr, 120);
                    }
                }

                // This runs after the 28-bit branch, so a drive with both flags gets the 48-bit
                // count from words 103 down to 100, most significant first, replacing the smaller
                // value.
                if (__LBA48Supported)
                {
                    unchecked
                    {
                        __SectorCount = (ushort)Marshal.ReadInt16(ptr, 206);
                        __SectorCount <<= 16;
                        __SectorCount += (ushort)Marshal.ReadInt16(ptr, 204);
                        __SectorCount <<= 16;
                        __SectorCount += (ushort)Marshal.ReadInt16(ptr, 202);
                        __SectorCount <<= 16;
                        __SectorCount += (ushort)Marshal.ReadInt16(ptr, 200);
                    }
                }

                __SectorSize = 512; //all modern hard drives have 512 byte sector size,
                //this driver currently does not support any other sector size.

                __LockedStatus = LockedStatus.lsNotLocked;


                // Word 128 holds the security status: bit 2 is locked, and bit 8 gives the maximum
                // level, tested last so it wins over high.
                if ((Marshal.ReadInt16(ptr, 256) & 0x0004) == 0x0004)
                    __LockedStatus = LockedStatus.lsLockedHigh;

                // The mask also needs bit 2, so bit 8 on an unlocked drive leaves the state at
                // lsNotLocked.
                if ((Marshal.ReadInt16(ptr, 256) & 0x0104) == 0x0104)
                    __LockedStatus = LockedStatus.lsLockedMaximum;


                // Padding stripped from both ends of each string: spaces, NUL and 0xFF characters.
                char[] trimmChars = { ' ', '\x0', '\xFF' };

                // Ten pairs give 20 characters, and each stored pair is swapped, so a stored "BA"
                // appends "AB".
                for (int i = 0; i < 10; i++)
                {
                    // First char is the least significant, this is string-based stuff so byte ordering is
                    // reversed in the IDENTIFY data.

                    __Serial += Passport.sSerialNumber[i * 2 + 1];
                    __Serial += Passport.sSerialNumber[i * 2];
                }

                __Serial = __Serial.Trim(trimmChars);

                // The model spans 40 characters and the firmware below spans 8, both rebuilt with
                // the same pair swap.
                for (int i = 0; i < 20; i++)
                {
                    __Model += Passport.sModelNumber[i * 2 + 1];
                    __Model += Passport.sModelNumber[i * 2];
                }

                __Model = __Model.Trim(trimmChars);

                for (int i = 0; i < 4; i++)
                {
                    __Firmware += Passport.sFirmwareRev[i * 2 + 1];
                    __Firmware += Passport.sFirmwareRev[i * 2];
                }

                __Firmware = __Firmware.Trim(trimmChars);
            }
            finally
            {
                // Runs even when marshalling or reading throws, so the unmanaged block is released
                // on every path.
                Marshal.FreeHGlobal(ptr);
            }
        }

        public bool HPASupported
        {
            get
            {
                // Tests bit 10 (0x0400) of CommandSet82 in the stored IdSector, so the result
                // reflects a real drive only when the object was built from IDENTIFY data.
                return ((idSector.CommandSet82 & 0x0400) > 0);
            }
        }

        public string Firmware
        {
            get
            {
                return __Firmware;
            }
        }

        public bool LBA28Supported
        {
            get
            {
                return __LBA28Supported;
            }
        }

        public bool LBA48Supported
        {
            get
            {
                return __LBA48Supported;
            }
        }

        public string Model
        {
            get
            {
                return __Model;
            }
        }

        public string Serial
        {
            get
            {
                return __Serial;
            }
        }

        public uint SectorSize
        {
            get
            {
                return __SectorSize;
            }
        }

        public ulong SectorCount
        {
            get
            {
                return __SectorCount;
            }
        }

        public LockedStatus LockedStatus
        {
            get
            {
                return __LockedStatus;
            }
        }

        public IdSector IdSector
        {
            get
            {
                return idSector;
            }
        }
    }
}
