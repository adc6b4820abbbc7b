/*
 * Runs a background job that copies chosen files out of a scanned file system into ordinary files
 * on disk. Start packs the file system block and a RecoverConfiguration into the context that
 * JobProc unpacks; the configuration picks the files, names each target and reacts to success or
 * failure. JobProc collects the files and lets the provider prepare a shared context. Then, for
 * each file, RecoverFile streams its data through one reusable buffer into a native file handle,
 * reporting progress and honouring stop and pause requests, and each outcome is raised through the
 * OK or error event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace NetFSTools
{
    [ManageableJobStopable]
    [ManageableJobPausable]
    public class RecoverJob : ReportableThreadJob
    {
        #region Recover configuration
        /// <summary>
        /// Subclasses choose which files are recovered; the other virtual members set the target
        /// name and the follow-up on success or failure.
        /// </summary>
        public abstract class RecoverConfiguration
        {
            public bool ForceFileRecovery = false;
            /// <summary>
            /// Trailing slashes and backslashes are stripped, so "out//" becomes "out" and "/"
            /// becomes empty; GenerateFileName then appends the node path directly.
            /// </summary>
            public string RecoverFolderName
            {
                set
                {
                    __RecoverFolderName = value;
                    int tIndex = __RecoverFolderName.Length;
                    for (; tIndex > 0 && (__RecoverFolderName[tIndex - 1] == '\\' || __RecoverFolderName[tIndex - 1] == '/'); tIndex--) ;
                    __RecoverFolderName = __RecoverFolderName.Substring (0, tIndex);
                }
                get
                {
                    return (__RecoverFolderName);
                }
            }
            public bool DeleteUnsuccessfulRecoveredFiles = true;
            public string ForcedRecoveryLogSuffix = "-force.log";
            public char DataStreamDelimitter = ':';
            /// <summary>
            /// Size in bytes of the single transfer buffer JobProc allocates, 1048576 = 1024 ×
            /// 1024; each read and write moves at most this much.
            /// </summary>
            public uint TransferBufferSize = 1048576;

            private string __RecoverFolderName = "";
            private FileSystemBlock __FSBlk;

            protected FileSystemBlock FSBlock
            {
                get
                {
                    return (__FSBlk);
                }
            }

            private RecoverJob __Job;

            protected RecoverJob Job
            {
                get
                {
                    return (__Job);
                }
            }

            public abstract IEnumerable<FSFileItem> EnumFilesToRecover ();

            public RecoverConfiguration (FileSystemBlock FSBlk, RecoverJob Job)
            {
                __FSBlk = FSBlk;
                __Job = Job;
            }

            public virtual string GenerateFileName (FSFileItem Item)
            {
                // NodePath separates with '\\'; the name on disk takes this machine's separator.
                return ((RecoverFolderName + FSBlock.NodePath (Item, DataStreamDelimitter)).Replace ('\\', Path.DirectorySeparatorChar));
            }

            public virtual bool BasicPredRecoverControl (FSFileItem Item, Segment FirstDataBulk, string FileNameOnDisk)
            {
                return (true);
            }

            public virtual void PostRecoverControl (FSFileItem Item, string RecoveredFileName)
            {
            }            
            
            /// <summary>
            /// The default deletes a partial target so a failed recovery leaves no truncated file;
            /// RecoverFile closes the handle before calling this, so the job no longer holds the
            /// file open.
            /// </summary>
            public virtual void ActionOnRecoveryFail (FSFileItem Item, string RecoveryFileName, Exception E)
            {
                if (DeleteUnsuccessfulRecoveredFiles && File.Exists (RecoveryFileName))
                {
                    File.Delete (RecoveryFileName);
                }
            }

            public virtual void ActionOnRecoverySuccess (FSFileItem Item, string RecoveryFileName)
            {
            }
        }

        public class UserSelectedFilesConfiguration : RecoverConfiguration
        {   
            public enum UnmarkFilePolicy
            {
                DoNotUnmark,
                UnmarkSuccessfulRecovered,
                UnmarkAllProcessed
            }

            public UnmarkFilePolicy UnmarkPolicy;

            public UserSelectedFilesConfiguration (FileSystemBlock FSBlk, RecoverJob Job) : base (FSBlk, Job)
            {
            }

            /// <summary>
            /// Yields only items the user marked, in the order the file system block enumerates
            /// them.
            /// </summary>
            public override IEnumerable<FSFileItem> EnumFilesToRecover ()
            {
                foreach (FSFileItem Item in FSBlock.EnumFileItems())
                {
                    if (Item.IsUserSelected)
                    {
                        yield return Item;
                    }
                }
            }
        }

        public class RecoverAllAutoConfiguration : RecoverConfiguration 
        {
            public RecoverAllAutoConfiguration (FileSystemBlock FSBlk, RecoverJob Job) : base (FSBlk, Job) 
            {
            }

            public override IEnumerable<FSFileItem> EnumFilesToRecover ()
            {
                foreach (FSFileItem Item in FSBlock.EnumFileItems())
                {
                    yield return (Item);
                }
            }
        }
        #endregion
        
        /// <summary>
        /// Native helpers; __CreateFile signals failure with a handle of -1, and SetLastError lets
        /// Marshal.GetLastWin32Error report the cause.
        /// </summary>
        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "__CreateFile", SetLastError = true)]
        internal extern static IntPtr __CreateFile (string Name);

        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "__WriteFile", SetLastError = true)]
        internal extern static bool __WriteFile (IntPtr Handle, IntPtr Data, uint DataSize);

        [DllImport ("LLHelpers.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CloseDevice", SetLastError = true)]
        internal extern static bool CloseDevice (IntPtr H);

        public delegate void OnRecoverFileErrorProc (RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string NotRecoveredName, Exception E);

        public delegate void OnRecoverFileOkProc (RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string RecoveredName);

        private OnRecoverFileErrorProc __OnRecoverFileError;
        private OnRecoverFileOkProc __OnRecoverFileOk;

        /// <summary>
        /// Synchronized accessors lock on this instance, so subscribing from another thread while
        /// the job runs does not lose a handler.
        /// </summary>
        public event OnRecoverFileErrorProc OnRecoverFileError
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                __OnRecoverFileError += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                __OnRecoverFileError -= value;
            }
        }

        public event OnRecoverFileOkProc OnRecoverFileOk
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                __OnRecoverFileOk += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                __OnRecoverFileOk -= value;
            }
        }

        /// <summary>
        /// Each delegate starts with a do-nothing virtual handler, so it is never null when JobProc
        /// raises it, and subclasses can override those handlers instead of subscribing.
        /// </summary>
        public RecoverJob (int ReportingPeriod) : base (0, ReportingPeriod)
        {
            SuppressJobException = true;

            __OnRecoverFileOk = new OnRecoverFileOkProc (DoOnRecoverFileOk);
            __OnRecoverFileError = new OnRecoverFileErrorProc (DoOnRecoverFileError);
        }

        protected virtual void DoOnRecoverFileOk (RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string RecoveredName)
        {
        }

        protected virtual void DoOnRecoverFileError (RecoverJob sender, FileSystemBlock FSBlk, FSItem Target, string NotRecoveredName, Exception E)
        {
        }

        /// <summary>
        /// The two-element array is the exact shape JobProc checks for: the block first, the
        /// configuration second.
        /// </summary>
        public void Start (FileSystemBlock FSBlk, RecoverConfiguration Configuration)
        {
            Start (new object[] { FSBlk, Configuration });
        }

        /// <summary>
        /// Creates every directory prefix of the name but not its last part, the file itself.
        /// Example: "out/a/b.txt" splits into out, a, b.txt; out is created, then out/a, and the
        /// loop ends having only built the string out/a/b.txt.
        /// </summary>
        private void MakePath (string FileName)
        {
            string tFullDirName = FileName;
            string[] tParts = tFullDirName.Split (new Char[] { '/', '\\' });
            string tWorkDirName = tParts [ 0 ];
            // An absolute name starts with an empty part, the root, which is not created.
            if (tWorkDirName != "" && !Directory.Exists (tWorkDirName))
            {
                Directory.CreateDirectory (tWorkDirName);
            }

            for (int tIndex = 1; tIndex < tParts.Length; tIndex++)
            {
                if (tWorkDirName != "" && !Directory.Exists (tWorkDirName))
                {
                    Directory.CreateDirectory (tWorkDirName);
                }
                tWorkDirName = tWorkDirName + Path.DirectorySeparatorChar + tParts[ tIndex ];
            }
        }

        /// <summary>
        /// Strips the recovery folder prefix, then rejects any path part made only of dots and
        /// spaces that holds "..", such as "..", "..." or ".. ", before anything is created on
        /// disk.
        /// </summary>
        private static void AssertStaysInFolder (string FolderName, string FileName)
        {
            string tRelative = FileName;
            if (!string.IsNullOrEmpty (FolderName) && FileName.StartsWith (FolderName, StringComparison.Ordinal))
            {
                tRelative = FileName.Substring (FolderName.Length);
            }

            foreach (string tPart in tRelative.Split (new Char[] { '/', '\\' }))
            {
                if (tPart.Contains ("..") && tPart.TrimEnd ('.', ' ').Length == 0)
                {
                    throw (new IOException ("Invalid path component in recovery target: " + FileName));
                }
            }
        }

        /// <summary>
        /// Order matters: the path check and directory creation come before the file is created,
        /// and the handle is closed on every exit, in the catch on failure and in the finally
        /// otherwise.
        /// </summary>
        private void RecoverFile (FileSystemBlock FSBlk, FSFileItem Item, string RecoverTargetName, object RecoverContext, RecoverConfiguration Config, Segment RecoverBuffer)
        {   
            AssertStaysInFolder (Config.RecoverFolderName, RecoverTargetName);

            // create the file
            MakePath (RecoverTargetName);
            IntPtr tOut = __CreateFile (RecoverTargetName);
            if (tOut.ToInt32() == -1)
            {
                throw (new IOException ("File create error: " + Marshal.GetLastWin32Error()));
            }
            
            try
            {
                // The provider gives a linear view of the file's data; its Size fixes how many
                // bytes are copied.
                ILinearSpace tSizeLetter = FSBlk.Provider.GetFileSpace (Item, FSBlk, RecoverContext);
                ulong tToRead = tSizeLetter.Size, tInitialToRead = tToRead;
                ulong tStart = 0;
                while (tToRead > 0)
                {
                    if (IsStopping)
                    {
                        break;
                    }

                    // Each chunk's read and write happen inside the buffer lock and between
                    // EnterPausableSection and LeavePausableSection; the finally makes sure the
                    // section is left even when the read or write throws.
                    lock (RecoverBuffer)
                    {
                        EnterPausableSection();
                        try
                        {   
                            // Chunks are the buffer size except the last. Example: 2.5 MiB with a
                            // 1 MiB buffer is read as 1 MiB, 1 MiB, then 0.5 MiB.
                            uint tCount = (uint) RecoverBuffer.Size;
                            if (tCount > tToRead)
                            {
                                tCount = (uint) tToRead;
                            }

                            tSizeLetter.ReadData (tStart, tCount, RecoverBuffer);
                            if (!__WriteFile (tOut, RecoverBuffer.Data, tCount))
                            {
                                throw (new IOException ("Write error: " + Marshal.GetLastWin32Error()));
                            }

                            tStart += tCount;
                            tToRead -= tCount;
                            // Progress is the share of bytes written: 3 MiB of 4 MiB gives 75.
                            if (tInitialToRead != 0)
                            {
                                SetupPercent ((uint) (tStart * 100 / tInitialToRead));
                            }
                            else
                            {
                                SetupPercent (100);
                            }
                        }
                        finally
                        {
                            LeavePausableSection();
                        }
                    }
                }

                // A stop before the last chunk leaves a partial file, which is a failure.
                if (tToRead > 0)
                {
                    throw (new OperationCanceledException ("Recovery stopped: " + RecoverTargetName));
                }

                Config.ActionOnRecoverySuccess (Item, RecoverTargetName);
            }   
            catch (Exception E) 
            {
                // The handle is closed before the configuration's failure action so it can remove
                // the file, and set to -1 so the finally does not close it a second time; the
                // exception then goes on to JobProc.
                CloseDevice (tOut);
                tOut = new IntPtr (-1);
                Config.ActionOnRecoveryFail (Item, RecoverTargetName, E);
                throw (E);
            }
            finally
            {
                // Progress is set to 100 on every exit, success or failure.
                SetupPercent (100);            
                if (tOut.ToInt32() != -1) 
                {
                    CloseDevice (tOut);    
                }                
            }
        }

        /// <summary>
        /// Setup errors are not suppressed: SuppressJobException is cleared while the arguments are
        /// checked, files are enumerated and the provider prepares its context, and restored before
        /// the per-file loop.
        /// </summary>
        protected sealed override void JobProc (object Context)
        {
            if (Context is object[])
            {
                object[] tContext = (object[]) Context;
                if (tContext.Length != 2)
                {
                    throw (new InvalidOperationException ("Invalid argument number to RecoverJob: " + tContext.Length));
                }

                bool tOldSuppressJobException = SuppressJobException;
                SuppressJobException = false;

                FileSystemBlock tFSBlk = tContext[ 0 ] as FileSystemBlock;
                if (tFSBlk == null)
                {
                    throw (new InvalidOperationException ("Invalid argument to RecoverJob: " + tContext[ 0 ].GetType().Name));
                }

                RecoverConfiguration tConfiguration = tContext[ 1 ] as RecoverConfiguration;
                if (tConfiguration == null)
                {
                    throw (new InvalidOperationException ("Invalid argument to RecoverJob: " + tContext[ 1 ].GetType().Name));
                }                

                // The files are collected first so the total count is known and the provider sees
                // the whole set at once.
                List<FSFileItem> tFilesToRecover = new List<FSFileItem>();

                foreach (FSFileItem FileItem in tConfiguration.EnumFilesToRecover())
                {
                    tFilesToRecover.Add (FileItem);
                }

                object tOutlineContext = tFSBlk.Provider.PrepareRecoverContext (tFSBlk, tFilesToRecover);

                SuppressJobException = tOldSuppressJobException;

                TotalActions = (uint) tFilesToRecover.Count;                

                // create transfer buffer
                Segment tRecoverBuffer = new Segment (tConfiguration.TransferBufferSize);

                // recover all files
                foreach (FSFileItem tFile in tFilesToRecover)
                {
                    // A stop here skips the remaining files; a stop inside RecoverFile ends that
                    // file as failed through the cancel exception.
                    if (IsStopping)
                    {
                        break;
                    }
                    SetupActionAndIncrement (tFile.Name);
                    string tTargetName = tConfiguration.GenerateFileName (tFile);

                    // A failure in one file is reported through the error event and the loop goes
                    // on to the next file.
                    try
                    {
                        RecoverFile (tFSBlk, tFile, tTargetName, tOutlineContext, tConfiguration, tRecoverBuffer);
                        SyncronizedCall (__OnRecoverFileOk, new object[] { this, tFSBlk, tFile, tTargetName });
                    }
                    catch (Exception E)
                    {
                        SyncronizedCall (__OnRecoverFileError, new object[] { this, tFSBlk, tFile, tTargetName, E });
                    }
                }
            }
            else
            {
                // Any context other than an object array is refused.
                throw (new InvalidOperationException ("Invalid arguments for RecoverJob: " + Context.GetType().Name));
            }
         }
    }
}
