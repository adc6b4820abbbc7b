/*
 * The three FAT widths, named by table entry size.
 */
using System.Security.Cryptography;

namespace NetFSTools
{
    public enum FATType
    {
        FAT12,
        FAT16,
        FAT32,
    }
}
