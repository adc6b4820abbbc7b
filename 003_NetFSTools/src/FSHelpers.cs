using System;
using System.Collections.Generic;
using System.IO;
namespace NetFSTools
{
    /// <summary>
    /// file system helpers are somewhat a replacements of "unix like" functions
    /// for finding file system objects by a path
    /// </summary>
    public static class FSHelpers
    {
        /// <summary>
        /// delegate for walker function
        /// </summary>
        /// <param name="FileSystem"></param>
        /// <param name="Directory"></param>
        /// <param name="FileNameInfo"></param>
        /// <param name="extra_args"></param>
        /// <returns>false to stop walking</returns>
        public delegate bool WalkFunction(IFileSystem FileSystem, IFSDirectory Directory, IFileNameInfo FileNameInfo, params object[] extra_args);

        /// <summary>
        /// converts object size presented as number of bytes to human readable string
        /// </summary>
        /// <param name="size">object size in bytes</param>
        /// <returns>human readable string</returns>
        public static string FriendlySizeStr(ulong size)
        {
            // The unknown sentinel is tested first so it is not formatted as a byte count.
            if (size == CommonConstants.UNKNOWN_SIZE)
                return "Unknown";
            else
                if (size < (ulong)1024)
                    return size.ToString() + " B";
                else
                    if (size < (ulong)1024 * 1024)
                    {
                        // Values are truncated, not rounded: 1536 bytes shows as 1 KB, and
                        // anything from 1 GB up shows in GB.
                        ulong s = size >> 10;
                        return s.ToString() + " KB";
                    }
                    else
                        if (size < (ulong)1024 * 1024 * 1024)
                        {
                            ulong s = size >> 20;
                            return s.ToString() + " MB";
                        }
                        else
                        {
                            ulong s = size >> 30;
                            return s.ToString() + " GB";
                        }
        }

        /// <summary>
        /// function enumerates given directory and returns file system object by
        /// given relative path from the directory
        /// </summary>
        /// <param name="Path">relative path from the directory</param>
        /// <param name="FileSystem">reference to file system object</param> 
        /// <returns>null - not found, IFSDirectory or IFSFile if object was either directory or file</returns>
        public static IFSFile FSObjectForPath(string Path, IFileSystem FileSystem)
        {
            bool CaseSens = FileSystem.IsFSCaseSensitive;
            // Trailing slashes are dropped, so a directory path ending in one resolves too.
            string TmpPath = Path.TrimEnd('/', '\\');
            // Both slash styles separate parts; empty parts from leading or doubled slashes are
            // skipped.
            string[] Parts = TmpPath.Split(new char[] { '/', '\\' });
            IFSDirectory Cur = FileSystem.RootDirectory;
            int PartNo = 0;
            foreach (string s in Parts)
            {
                PartNo++;
                if (s == "")
                    continue;
                bool IsLast = PartNo == Parts.Length;
                if (IsLast)
                {
                    IFileNameInfo FE = FindByName(Cur, FileSystem, s);
                    if (FE == null)
                        return null;
                    // Only the final part may be a file; every earlier part must resolve to a
                    // directory.
                    if (FileSystem.IsDirectory(FE.Descriptor))
                        return FileSystem.DirectoryForDescriptor(FE.Descriptor);
                    else
                        return FileSystem.FileForDescriptor(FE.Descriptor);
                }
                else
                {
                    IFileNameInfo FE = FindDirectoryByName(Cur, FileSystem, s);
                    if (FE == null)
                        return null;
                    Cur = FileSystem.DirectoryForDescriptor(FE.Descriptor);
                }
            }
            // Reached for an empty path or one made only of separators; the root directory is not
            // returned here.
            return null;
        }


        public static bool IsFile(string Path, IFileSystem FileSystem)
        {
            IFSFile FO = FSObjectForPath(Path, FileSystem);
            // A path that resolves to nothing also counts as a file here, because null is not an
            // IFSDirectory.
            return !(FO is IFSDirectory);
        }

        public static bool IsDirectory(string Path, IFileSystem FileSystem)
        {
            IFSFile FO = FSObjectForPath(Path, FileSystem);
            return FO is IFSDirectory;
        }

        public static IFSDirectory DirectoryForPath(string Path, IFileSystem FileSystem)
        {
            IFSFile FO = FSObjectForPath(Path, FileSystem);
            return FO as IFSDirectory;
        }

        public static IFSFile FileForPath(string Path, IFileSystem FileSystem)
        {
            IFSFile FO = FSObjectForPath(Path, FileSystem);
            if (FO is IFSDirectory)
                return null;
            else
                return FO;
        }


        public static IFileNameInfo FindFileByName(IFSDirectory Directory, IFileSystem FileSystem, string FileName)
        {
            IFileNameInfo FNI = FindByName(Directory, FileSystem, FileName);
            if (FNI != null && !FileSystem.IsDirectory(FNI.Descriptor))
                return FNI;
            return null;
        }

        public static IFileNameInfo FindDirectoryByName(IFSDirectory Directory, IFileSystem FileSystem, string DirName)
        {
            IFileNameInfo FNI = FindByName(Directory, FileSystem, DirName);
            if (FNI != null && FileSystem.IsDirectory(FNI.Descriptor))
                return FNI;
            return null;
        }

        public static IFileNameInfo FindByName(IFSDirectory Directory, IFileSystem FileSystem, string DirOrFileName)
        {
            string Name = DirOrFileName;
            // In case-insensitive file systems both sides are upper-cased before comparing; the
            // first matching entry wins.
            if (!FileSystem.IsFSCaseSensitive)
                Name = Name.ToUpper();
            foreach (IFileNameInfo FNI in FileSystem.EnumDirContents(Directory))
            {
                if (FileSystem.IsFSCaseSensitive)
                {
                    if (FNI.FileName == Name)
                        return FNI;
                }
                else
                {
                    if (FNI.FileName.ToUpper() == Name)
                        return FNI;
                }
            }
            return null;
        }

        /// <summary>
        /// walks the directory structure and calls walker for any enumerated
        /// directory entry
        /// </summary>
        /// <param name="FileSystem">file system</param>
        /// <param name="StartDirectory">start directory for walking</param>
        /// <param name="Walker">walker function</param>
        /// <param name="ProcessAliases">if true aliases are enumerated and passed to walker function</param>
        /// <param name="ExtraParams">parameters passed to the walker function as extra parameters</param>
        /// <returns></returns>
        public static bool Walk(IFileSystem FileSystem, IFSDirectory StartDirectory, WalkFunction Walker, bool ProcessAliases, params object[] ExtraParams)
        {
            foreach (IFileNameInfo FInfo in FileSystem.EnumDirContents(StartDirectory))
            {
                // Aliases are skipped before the walker sees them, so they are neither reported
                // nor descended into.
                if (FInfo.IsAlias && !ProcessAliases)
                    continue;
                if (!Walker(FileSystem, StartDirectory, FInfo, ExtraParams))
                    return false;
                // Entries that point back to the root are not descended, which prevents endless
                // recursion through root references.
                if (FInfo.IsDirectory && !FileSystem.IsRootDirDescriptor(FInfo.Descriptor))
                {
                    IFSDirectory NewDir = FileSystem.DirectoryForDescriptor(FInfo.Descriptor);
                    // A false result from any nested level stops the whole walk and is passed up.
                    if (!Walk(FileSystem, NewDir, Walker, ProcessAliases, ExtraParams))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns all possible paths for file system object which is 
        /// refered by given descriptor
        /// </summary>
        /// <param name="Descriptor">file system object descriptor</param>
        /// <param name="FileSystem">file ssystem</param>
        /// <param name="ProcessAliases">if true then IFileNameInfos which are aliases are processed too</param>
        /// <returns>all valid paths relatively file system root</returns>
        public static string[] PathForDescriptor(object Descriptor, IFileSystem FileSystem, bool ProcessAliases)
        {
            IFSFile FSO = FileSystem.FSObjectForDescriptor(Descriptor);
            // The root is the recursion end; each name is prefixed by every path of its parent, so
            // one file with two names under a parent with two paths yields four paths.
            if (FSO == FileSystem.RootDirectory)
                return new string[] { "." };
            List<IFileNameInfo> FNames = new List<IFileNameInfo>(FSO.EnumFileNames());
            List<string> Result = new List<string>();
            int i = 0;            
            foreach (IFileNameInfo FNI in FNames)
            {
                if (FNI.IsAlias && !ProcessAliases)
                    continue;
                object ParentDesc = FNI.ParentDirectoryDescriptor;
                string[] Parents = PathForDescriptor(ParentDesc, FileSystem, ProcessAliases);
                foreach (string s in Parents)
                    Result.Add(s + "/" + FNI.FileName);
                i++;
            }
            string[] res = new string[Result.Count];
            for (i = 0; i < Result.Count; i++)
                res[i] = Result[i];
            return res;
        }
        /// <summary>
        /// auxiliary function: copies space object as file 
        /// </summary>
        /// <param name="space"></param>
        /// <param name="DestName"></param>
        /// <param name="BlockSize"></param>
        public static void CopySpace(ILinearSpace space, string DestName, uint BlockSize)
        {
            // Data passes through the unmanaged segment into a managed array, since FileStream
            // writes only managed buffers.
            Segment buf = new Segment(BlockSize);
            byte[] Bytes = new byte[buf.Size];
            using (FileStream fs = File.Open(DestName, FileMode.Create))
            {
                ulong off = 0;
                ulong Size = space.Size;
                while (Size > 0)
                {
                    uint CurSize = (uint)buf.Size;
                    // The last block is cut to the remaining size; 150000 bytes with 65536 blocks
                    // gives 65536, 65536 and 18928.
                    if (CurSize > Size)
                        CurSize = (uint)Size;
                    space.ReadData(off, CurSize, buf);
                    buf.ReadData(0, CurSize, Bytes);
                    fs.Write(Bytes, 0, (int)CurSize);
                    
                    Size -= CurSize;
                    off += CurSize;
                }
            }
        }

        public static void CopyFile(IFileSystem FileSystem, IFSFile FileObject, string DestPrefix)
        {
            uint fno = 0;
            foreach (ILinearSpace ls in FileObject.EnumDataStreams(FileSystem.Space))
            {
                // Each data stream goes to its own file named by the prefix plus a stream index
                // starting at 0.
                CopySpace(ls, DestPrefix + fno.ToString(), 0x10000);
                fno++;
            }
        }
    }
}
