/*
 * Defines the contracts a file system meets. An IFileSystem exposes its volume as an
 * IClusterSpace, hands out files and directories for opaque descriptors, and lists directory
 * contents as IFileNameInfo items. File data is exposed as ILinearSpace streams that are read by
 * byte position. Each file system gives its descriptors their own meaning, so callers pass them
 * back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace NetFSTools
{
    public enum FileAttributes
    {
        /// <summary>
        /// Each value is a single bit, so attributes combine with |; because the enum has no
        /// [Flags], ToString on a combination prints the number, e.g. "3".
        /// </summary>
        Archive = 0x0001,
        Hidden = 0x0002,
        Deleted = 0x0004,
        System = 0x0008,
        Temporary = 0x0010,
        ReadOnly = 0x0020,
    }

    public interface IClusterSpace
    {
        uint ClusterSize { get; }
        ulong ClusterCount { get; }

        /// <summary>
        /// StartCluster and ClusterCount are in ClusterSize units, so the segment needs
        /// ClusterCount * ClusterSize bytes, which is the size SpaceException.AssertParameters
        /// checks for.
        /// </summary>
        void ReadClusters (ulong StartCluster, uint ClusterCount, Segment Destination);
        void WriteClusters (ulong StartCluster, uint ClusterCount, Segment DataToWrite);
    }

    public interface ILinearSpace
    {
        void ReadData (ulong StartPos, uint Size, Segment Destination);
        ulong Size { get; }
    }

    public interface IFSFile
    {
        object Descriptor { get; }
        IEnumerable<IFileNameInfo> EnumFileNames ();
        IEnumerable<ILinearSpace> EnumDataStreams (IClusterSpace Space);
    }

    public interface IFSDirectory : IFSFile
    {
        IEnumerable<IFileNameInfo> EnumDirContents (IFileSystem FileSystem);
    }

    public interface IFileAttributes
    {
        FileAttributes Attributes { get; }
        string FileName { get; }
        bool IsDirectory { get; }
        bool IsAlias { get; }
        DateTime CreateTime { get; }
        DateTime ModifyTime { get; }
        DateTime AccessTime { get; }
    }

    public interface IFileNameInfo: IFileAttributes
    {
        object ParentDirectoryDescriptor { get; }
        object Descriptor { get; }
    }

    public enum VerifyLevel
    {
        Quick,
        Normal,
        Detailed,
    }

    public interface IFileSystem
    {
        IFSDirectory RootDirectory { get; }

        void Verify (VerifyLevel Level);
        bool IsDirectory (object Descriptor);

        IClusterSpace Space { get; }

        IFSFile FileForDescriptor (object Descriptor);
        IFSDirectory DirectoryForDescriptor (object Descriptor);
        IFSFile FSObjectForDescriptor (object Descriptor);
        IEnumerable<IFileNameInfo> EnumDirContents (IFSDirectory Directory);
        bool IsRootDirDescriptor (object Descriptor);
        string FSTypeName { get; }
        string FSVersion { get; }


        bool IsFSCaseSensitive { get; }
    }
}
