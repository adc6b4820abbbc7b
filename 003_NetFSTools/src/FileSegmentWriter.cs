/*
 * Writes segments to a disk image file through Win32 handle calls, opening an existing file or
 * creating a new one. Writes land at the file pointer, which Position reads and moves. Moving past
 * the end first pads the gap with zeros, written in 2 MiB chunks that Terminate can interrupt.
 * Dispose closes the handle and clears it.
 */
using System;

namespace NetFSTools
{
    /// <summary>
    /// Класс используется для создания досковых изображений. 
    /// </summary>
    public class FileSegmentWriter : SegmentWriter
    {
        IntPtr streamFile = IntPtr.Zero;
        private Segment zeroSeg = null;

        /// <summary>
        /// With CreateNew the open fails if the file already exists. Otherwise an existing file is
        /// opened and kept, and only a not-found error leads to creating it. Whatever error code
        /// the last attempt left becomes a SegmentWriterException.
        /// </summary>
        public FileSegmentWriter(string OutFile, Boolean CreateNew)
        {
            uint errcode = 0;

            if (CreateNew)
            {
                streamFile = WinHelpers.WinCreateFile(OutFile, WinHelpers.GENERIC_WRITE | WinHelpers.GENERIC_READ, WinHelpers.FILE_SHARE_READ,
                    WinHelpers.CREATE_NEW, WinHelpers.FILE_ATTRIBUTE_NORMAL, out errcode);
            }
            else
            {
                streamFile = WinHelpers.WinCreateFile(OutFile, WinHelpers.GENERIC_WRITE | WinHelpers.GENERIC_READ, WinHelpers.FILE_SHARE_READ,
                    WinHelpers.OPEN_EXISTING, WinHelpers.FILE_ATTRIBUTE_NORMAL, out errcode);
                if (errcode == WinHelpers.ERROR_FILE_NOT_FOUND)
                {
                    streamFile = WinHelpers.WinCreateFile(OutFile, WinHelpers.GENERIC_WRITE | WinHelpers.GENERIC_READ, WinHelpers.FILE_SHARE_READ,
                        WinHelpers.CREATE_NEW, WinHelpers.FILE_ATTRIBUTE_NORMAL, out errcode);
                }
            }

            if (errcode != WinHelpers.NO_ERROR)
            {
                throw new SegmentWriterException(new System.ComponentModel.Win32Exception((int)errcode).Message);
            }
        }

        public long Length
        {
            get
            {
                Int64 FileSize = 0;
                bool fSuccess = WinHelpers.WinGetFileSizeEx(streamFile, out FileSize);

                if (!fSuccess)
                {
                    throw new SegmentWriterException("GetFileSizeEx file size failed");
                }

                return FileSize;
            }
        }

        public IntPtr FileHandle
        {
            get
            {
                return streamFile;
            }
        }

        public override long Position
        {
            get
            {
                Int64 Result;
                // A zero move from the current position returns the position.
                WinHelpers.WinSetFilePointerEx(streamFile, 0, out Result, WinHelpers.FILE_CURRENT);
                return Result;
            }
            // A target inside the file is a plain seek from the start. A target past the end seeks
            // to the end and appends zeros. For a 1 MiB file and a target of 6 MiB, the 5 MiB gap
            // is two full 2 MiB chunks and a 1 MiB remainder, leaving the pointer at the target.
            // An exact multiple ends with a zero-length write.
            set
            {
                long newPos;

                Int64 FileSize;
                WinHelpers.WinGetFileSizeEx(streamFile, out FileSize);

                if (FileSize >= value)
                {
                    //spos if forced to do not exceed the file size
                    WinHelpers.WinSetFilePointerEx(streamFile, value, out newPos, 0);
                }
                else
                {
                    // The zero buffer is built once, on the first extension, and reused by later
                    // ones.
                    if (zeroSeg == null)
                    {
                        zeroSeg = new Segment(1024 * 1024 * 2);
                        zeroSeg.FillZero();
                    }

                    WinHelpers.WinSetFilePointerEx(streamFile, FileSize, out newPos, 0);
                    //Писать по ( spos-FileSize)/D размер.
                    long sectorCount = (value - FileSize) / zeroSeg.Size;
                    for (long i = 0; i < sectorCount; i++)
                    {
                        //Forcing terminational
                        if (terminated)
                            throw new SegmentWriterTerminatedException("Operation was terminated");
                        // Terminate is checked only before each full chunk, so the remainder is
                        // still written once the loop ends.
                        Write(zeroSeg, (UInt32)zeroSeg.Size);
                    }

                    Write(zeroSeg, (uint)((value - FileSize) % zeroSeg.Size));
                }

                WinHelpers.WinSetFilePointerEx(streamFile, 0, out newPos, 1);
            }
        }

        /// <summary>
        /// Writes at the current file pointer and throws unless every requested byte was written.
        /// </summary>
        public unsafe override void Write(Segment s, UInt32 dataLength)
        {
            UInt32 bytesWritten;

            WinHelpers.WinWriteFile(streamFile, s.Data, dataLength, out bytesWritten);

            if (bytesWritten != dataLength)
            {
                throw new SegmentWriterException("Not all data was written. Probably out of disk space.");
            }
        }

        public override void Dispose()
        {
            GC.SuppressFinalize(this);
            WinHelpers.WinCloseHandle(streamFile);
            streamFile = IntPtr.Zero;
        }
    }
}
