using System;
using System.Runtime.InteropServices;
namespace NetFSTools
{
    /// <summary>
    /// linear or cluster space based on OS native file\device accessess
    /// </summary>
    public class OSFileSpace : IDisposable, IClusterSpace, ILinearSpace
    {
        /// <summary>
        /// internal link to os native resource object
        /// </summary>
        IntPtr __Handle;
        /// <summary>
        /// cluster size for clustered space
        /// </summary>
        uint __ClusterSize;
        /// <summary>
        /// cluster count for clustered space
        /// </summary>
        ulong __ClusterCount;
        /// <summary>
        /// total size of the space
        /// </summary>
        ulong __Size;
        /// <summary>
        /// file name of the space
        /// </summary>
        string __FileName;
        /// <summary>
        /// helper linearizer
        /// </summary>
        ILinearSpace __Linear;
        /// <summary>
        /// native helper function call
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        [DllImport("LLHelpers.dll",CallingConvention=CallingConvention.Cdecl, SetLastError=true, CharSet=CharSet.Unicode, EntryPoint = "OpenDeviceWRO")]
        internal extern static IntPtr OpenDeviceWRO(string Name);
        /// <summary>
        /// native helper function call
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenDeviceWRW")]
        internal extern static IntPtr OpenDeviceWRW(string Name);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "CloseDevice")]
        internal extern static bool CloseDevice(IntPtr H);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetDeviceGeometry")]
        internal extern static bool GetDeviceGeometry(IntPtr Handle, ref uint SectorSize, ref ulong SectorCount);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "ReadDevice")]
        internal extern static bool ReadDevice(IntPtr Handle, UInt64 start_sector, uint sector_count, uint sector_size, IntPtr DstBuf);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "WriteDevice")]
        internal extern static bool WriteDevice(IntPtr Handle, UInt64 start_sector, uint sector_count, uint sector_size, IntPtr DataBuf);
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "WinATAReadIdentifySector")]
        internal extern static bool WinATAReadIdentifySector(string DeviceName, IntPtr Buffer512);

        /// <summary>
        /// helper function - reads identify sector struc from given ATA device
        /// </summary>
        /// <param name="DeviceName"></param>
        /// <returns></returns>
        internal static IdSector ReadIdentifySector(string DeviceName)
        {
            // The native call fills exactly 512 bytes, so the buffer must be at least that size
            // before marshalling to IdSector.
            Segment info = new Segment(512);
            if (WinATAReadIdentifySector(DeviceName, info.Data))
                return (IdSector)Marshal.PtrToStructure(info.Data, typeof(IdSector));
            else
                throw new Exception("Cannot obtain Identify sector for device: " + DeviceName + ". Error code: " + Marshal.GetLastWin32Error().ToString());

        }
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="OpenMode"></param>
        public OSFileSpace(string FileName, OSFileOpenMode OpenMode)
        {
            // Passing zero clusters and no cache makes __Initialize query device geometry instead
            // of using a fixed cluster size.
            __Initialize(FileName, OpenMode, false, 0, 0);
        }

        /// <summary>
        /// constructor 
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="OpenMode"></param>
        /// <param name="DefaultClusterSize"></param>
        public OSFileSpace(string FileName, OSFileOpenMode OpenMode, uint DefaultClusterSize)
        {
            // The default cluster size must be set before __Initialize, which reads it to choose
            // between geometry and file-size sizing.
            __DefaultClusterSize = DefaultClusterSize;
            __Initialize(FileName, OpenMode, false, 0, 0);
        }

        /// <summary>
        /// constructor with read cache
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="OpenMode"></param>
        /// <param name="DefaultClusterSize"></param>
        /// <param name="CacheBits"></param>
        /// <param name="CacheLines"></param>
        public OSFileSpace(string FileName, OSFileOpenMode OpenMode, uint DefaultClusterSize, int CacheBits, uint CacheLines)
        {
            __DefaultClusterSize = DefaultClusterSize;
            __Initialize(FileName, OpenMode, true, CacheBits, CacheLines);
        }

        /// <summary>
        /// constructor with read cache
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="OpenMode"></param>
        /// <param name="CacheBits"></param>
        /// <param name="CacheLines"></param>
        public OSFileSpace(string FileName, OSFileOpenMode OpenMode, int CacheBits, uint CacheLines)
        {
            __Initialize(FileName, OpenMode, true, CacheBits, CacheLines);
        }
        /// <summary>
        /// destructor
        /// </summary>
        ~OSFileSpace()
        {
            // Dispose suppresses finalization, so the handle is closed once whether the object is
            // disposed or finalized.
            Dispose();
        }

        uint __DefaultClusterSize = 0;

        /// <summary>
        /// function initializes file object by given name and open mode
        /// </summary>
        /// <param name="FileName">name of the file\device to open</param>
        /// <param name="OpenMode">open mode of object</param>
        /// <param name="UseCache">if true read cache is created</param>
        /// <param name="CacheBits">cache parameter</param>
        /// <param name="CacheLines">cache parameter</param>
        private void __Initialize(string FileName, OSFileOpenMode OpenMode, bool UseCache, int CacheBits, uint CacheLines)
        {
            if (OpenMode == OSFileOpenMode.omReadOnly)
                __Handle = OpenDeviceWRO(FileName);
            else
                __Handle = OpenDeviceWRW(FileName);
            // A handle of -1 means the open failed; the error code must be read right away, before
            // any other native call overwrites it.
            if (__Handle.ToInt32() == -1)
                throw new Exception("Cannot open device: " + FileName + ", Code=" + Marshal.GetLastWin32Error());
            __FileName = FileName;
            __ClusterCount = 0;
            __ClusterSize = 0;
            // With no default cluster size the object is treated as a device: geometry gives
            // sector size and count, and identify data overrides them when readable.
            if (__DefaultClusterSize == 0)
            {
                // If geometry is unavailable both fields stay zero, so Size ends up zero and the
                // object is reported as a file.
                if (GetDeviceGeometry(__Handle, ref __ClusterSize, ref __ClusterCount))
                {
                    try
                    {
                        // Identify data is best effort; on failure the geometry values are kept
                        // and model and serial are left empty.
                        ATADeviceInfo info = new ATADeviceInfo(ReadIdentifySector(FileName));
                        __ClusterCount = info.SectorCount;
                        __ClusterSize = info.SectorSize;
                        __HDDModel = info.Model;
                        __HDDSerial = info.Serial;
                    }
                    catch
                    {
                        __HDDModel = "";
                        __HDDSerial = "";
                    }
                }
                else
                {
                    __HDDSerial = "";
                    __HDDModel = "file";
                }
                // Both operands are widened to ulong, so 1000000 sectors of 512 bytes give
                // 512000000 without overflow.
                __Size = __ClusterCount * __ClusterSize;
            }
            else
            {
                __HDDSerial = "";
                __HDDModel = "file";
                // With a fixed cluster size the count comes from the file length rounded down, and
                // the size from the count, so a trailing partial cluster is not addressable; 10000
                // bytes at 4096 give 2 clusters and 8192 bytes.
                __ClusterSize = __DefaultClusterSize;
                long Size;
                
                WinHelpers.WinGetFileSizeEx(__Handle, out Size);
                __Size = (ulong)Size;
                __ClusterCount = (ulong)__Size / __ClusterSize;
                __Size = __ClusterCount * __ClusterSize;
            }
            // The linearizer and cache both wrap this object, so they must be created after
            // cluster size and count are set.
            __Linear = new ClusterLinearizer(this);
            if (UseCache)
                __Cache = new CachedSpace(this, CacheBits, CacheLines);
        }

        string __HDDModel;
        string __HDDSerial;
        /// <summary>
        /// Model name of the device object presents
        /// </summary>
        public string HDDModel
        {
            get 
            {
                return __HDDModel;
            }
        }
        /// <summary>
        /// Serial no of the device object presents
        /// </summary>
        public string HDDSerial
        {
            get 
            {
                return __HDDSerial;
            }
        }


        /// <summary>
        /// cluster size of the space object
        /// </summary>
        public uint ClusterSize
        {
            get { return __ClusterSize; }
        }

        /// <summary>
        /// cluster count of the space object
        /// </summary>
        public ulong ClusterCount
        {
            get { return __ClusterCount; }
        }
        /// <summary>
        /// IClusterSpace interface consistency    
        /// </summary>
        /// <param name="StartCluster"></param>
        /// <param name="ClusterCount"></param>
        /// <param name="Destination"></param>
        public void ReadClustersDirect(UInt64 StartCluster, uint ClusterCount, Segment Destination)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, Destination);
            if (!ReadDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, Destination.Data))
                throw new SpaceIOException(StartCluster, ClusterCount, Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// IClusterSpace interface consistency    
        /// </summary>
        /// <param name="StartCluster"></param>
        /// <param name="ClusterCount"></param>
        /// <param name="DataToWrite"></param>
        public void WriteClusters(UInt64 StartCluster, uint ClusterCount, Segment DataToWrite)
        {
            SpaceException.AssertParameters(this, StartCluster, ClusterCount, DataToWrite);
            if (!WriteDevice(__Handle, StartCluster, ClusterCount, __ClusterSize, DataToWrite.Data))
                throw new SpaceIOException(StartCluster, ClusterCount, Marshal.GetLastWin32Error());
            if (__Cache != null)
                lock (__CacheLock)
                    __Cache.Clear();
        }

        object __CacheLock = new object();
        /// <summary>
        /// IClusterSpace interface consistency    
        /// </summary>
        /// <param name="StartCluster"></param>
        /// <param name="ClusterCount"></param>
        /// <param name="Destination"></param>
        public void ReadClusters(UInt64 StartCluster, uint ClusterCount, Segment Destination)
        {
            // The cache itself calls back into ReadClusters to fill lines; the flag sends those
            // nested calls straight to the device instead of back into the cache.
            if (__Cache != null)
            {
                if (__UseDirectRead == true)
                {
                    ReadClustersDirect(StartCluster, ClusterCount, Destination);
                    return;
                }

                // The lock serializes cached reads so the flag only marks the nested call made
                // while this thread holds the lock.
                lock (__CacheLock)
                {
                    __UseDirectRead = true;
                    try
                    {
                        __Cache.ReadClusters(StartCluster, ClusterCount, Destination);
                    }
                    finally
                    {
                        __UseDirectRead = false;
                    }
                }
            }
            else
                ReadClustersDirect(StartCluster, ClusterCount, Destination);
        }

        bool __UseDirectRead = false;



        /// <summary>
        /// ILinearSpace interface consistency
        /// </summary>
        /// <param name="StartPos"></param>
        /// <param name="Size"></param>
        /// <param name="Destination"></param>
        public void ReadData(UInt64 StartPos, UInt32 Size, Segment Destination)
        {
            __Linear.ReadData(StartPos, Size, Destination);
        }

        /// <summary>
        /// ILinearSpace interface consistency
        /// </summary>
        public UInt64 Size
        {
            get { return (UInt64)__Size; }
        }
        /// <summary>
        /// space object file name
        /// </summary>
        public string FileName
        {
            get { return (string)__FileName; }
        }
        /// <summary>
        /// IDisposable interface implementation
        /// </summary>
        public void Dispose()
        {
            // Zeroing the handle after closing makes repeated Dispose calls harmless.
            if (__Handle != IntPtr.Zero)
                WinHelpers.WinCloseHandle(__Handle);
            __Handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }
        CachedSpace __Cache;
    }
}
