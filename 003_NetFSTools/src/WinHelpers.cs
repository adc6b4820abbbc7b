/*
 * Declares platform-invoke entry points and Win32 constant values: DeviceIoControl from kernel32,
 * and cdecl functions exported by LLHelpers.dll for file handles and hashing. The hash functions
 * share one lifecycle. A create call returns an opaque native pointer, which is passed to the
 * update calls and the digest call, and the destroy call releases it last.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    public static class WinHelpers
    {
        /// <summary>
        /// The input buffer is a single 16-bit value passed by reference, which fits control codes
        /// such as FSCTL_SET_COMPRESSION that take a 16-bit compression format; a nonzero return
        /// means success.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl")]
        public static extern int DeviceIoControl (IntPtr hDevice, int dwIoControlCode, ref Int16 lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// These values mirror the Win32 constants of the same names for share mode, creation
        /// disposition, attributes, access rights, error codes and seek origin.
        /// </summary>
        public const UInt32 FILE_SHARE_READ = 0x00000001;
        public const UInt32 FILE_SHARE_WRITE = 0x00000002;
        public const UInt32 FILE_SHARE_DELETE = 0x00000004;

        public const UInt32 CREATE_ALWAYS   = 2;
        public const UInt32 CREATE_NEW      = 1;
        public const UInt32 OPEN_ALWAYS     = 4;
        public const UInt32 OPEN_EXISTING   = 3;
        public const UInt32 TRUNCATE_EXISTING = 5;

        public const UInt32 FILE_ATTRIBUTE_NORMAL = 0x00000080;

        public const UInt32 GENERIC_READ = 0x80000000;
        public const UInt32 GENERIC_WRITE = 0x40000000;
        public const UInt32 NO_ERROR = 0;
        public const UInt32 ERROR_FILE_NOT_FOUND = 2;
        public const UInt32 ERROR_FILE_EXISTS = 80;

        public const UInt32 FILE_BEGIN = 0;
        public const UInt32 FILE_CURRENT = 1;
        public const UInt32 FILE_END = 2;


        public static int FSCTL_SET_COMPRESSION = 0x0009C040;
        

        /// <summary>
        /// Returns a native handle and reports the native error code through errorCode; the handle
        /// is released with WinCloseHandle.
        /// </summary>
        [DllImport("LLHelpers.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr WinCreateFile(string fileName, UInt32 access, UInt32 shareMode, UInt32 createDisposition, UInt32 flagsAndAttributes, out UInt32 errorCode);

        /// <summary>
        /// Buffers are raw pointers, so callers must supply pinned or unmanaged memory that stays
        /// valid for the whole call.
        /// </summary>
        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinWriteFile(IntPtr fHandle, IntPtr buff, UInt32 nBytesToWrite, out UInt32 nBytesWritten);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinReadFile (IntPtr fHandle, IntPtr buff, UInt32 nBytesToRead, out UInt32 nBytesRead);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinCloseHandle (IntPtr fHandle);

        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinGetFileSizeEx (IntPtr fHandle, out long fileSize);

        /// <summary>
        /// dwMoveMethod takes FILE_BEGIN, FILE_CURRENT or FILE_END.
        /// </summary>
        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool WinSetFilePointerEx (IntPtr fHandle, long distanceToMove, out long newPosition, UInt32 dwMoveMethod);

        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateMD5Checksum();

        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroyMD5Checksum (IntPtr md5Obj);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void MD5ChecksumUpdate (IntPtr md5Obj, IntPtr data, UInt64 dataLen);

        /// <summary>
        /// Because a string is returned, the marshaler copies the native ANSI text and frees the
        /// native buffer with CoTaskMemFree, so the native side must allocate it in a compatible
        /// way.
        /// </summary>
        [DllImport ("LLHelpers.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern string MD5ChecksumGetString (IntPtr md5Obj);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr HashCreateObj(HashType hashType);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void HashDestroyObj(IntPtr hashObj);

        [DllImport("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void HashUpdate(IntPtr hashObj, IntPtr data, UInt64 dataLen);

        [DllImport("LLHelpers.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern string HashGetFinalDigest(IntPtr md5Obj);

    }

}
