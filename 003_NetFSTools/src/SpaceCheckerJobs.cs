/*
 * Defines the base for space checkers, which sends text messages of three severities through
 * OnEmit, and an NTFS checker built on it. The NTFS job runs two actions. First it builds NTFS_FS
 * over the cluster space and ends the job with an error if that throws. Then it opens the system
 * files by their MFT references, reads the first block of each data stream, checks each name and
 * the required stream names, and warns if $BadClus holds bad-cluster space. Most failures become
 * emitted messages rather than exceptions, and IsStopping is checked after each file so that a
 * stop request ends the run early.
 */
namespace NetFSTools
{
  using System;

  #region Base Space Cheker Job
  public abstract class BaseSpaceCheckerJob : ReportableThreadJob
  {
    public enum ESpaceCheckerMessageType
    {
      fscmtNotify,
      fscmtError,
      fscmtWarning
    }

    public delegate void EmitSpaceCheckerMessageProc(ESpaceCheckerMessageType MessageType, string Message);

    /// <summary>
    /// The constructor seeds this with an empty handler, so the event has a target even before
    /// anyone subscribes.
    /// </summary>
    public event EmitSpaceCheckerMessageProc OnEmit;

    private IClusterSpace __Space;

    protected IClusterSpace Space
    {
      get
      {
        return __Space;
      }
    }

    protected void DoEmitCheckerMessage(ESpaceCheckerMessageType MessageType, string Message)
    {     
    }

    public BaseSpaceCheckerJob(IClusterSpace ASpace, uint TotalActions, int ReportPeriod) : base(TotalActions, ReportPeriod)
    {
      OnEmit = new EmitSpaceCheckerMessageProc(DoEmitCheckerMessage);
      __Space = ASpace;
    }


    protected void Emit(ESpaceCheckerMessageType MessageType, string Message)
    {
      // Type and message are packed into an object array in the order of the
      // EmitSpaceCheckerMessageProc parameters.
      SyncronizedCall(OnEmit, new object[] { MessageType, Message });
    }

    public void Start()
    {
      Start(null);
    }
  }

  #endregion

  #region NTFS Checker job
  [ManageableJobStopable]
  [ManageableJobPausable]
  public class NTFSCheckerJob : BaseSpaceCheckerJob
  {
    public NTFSCheckerJob(IClusterSpace Space, int ReportPeriod)
      : base(Space, 2, ReportPeriod)
    { }


    /// <summary>
    /// Reads the whole space in 64 KiB chunks, each inside a pausable section, and returns early on
    /// a stop request; for example, 150000 bytes are read as 65536, 65536 and 18928.
    /// </summary>
    private void ReadNull(ILinearSpace Space)
    {
      ulong BytesLeft = Space.Size;

      Segment Buffer = new Segment(65536);
      ulong CurrentPos = 0;

      while (BytesLeft > 0)
      {
        EnterPausableSection();
        try
        {
          uint DiskRead = (uint)Buffer.Size;
          if (DiskRead > BytesLeft)
            DiskRead = (uint)BytesLeft;

          Space.ReadData(CurrentPos, DiskRead, Buffer);

          CurrentPos += DiskRead;
          BytesLeft -= DiskRead;
        }
        finally
        {
          LeavePausableSection();
        }

        if (IsStopping)
          return;
      }
    }

    /// <summary>
    /// Makes one read from offset 0 of at most 64 KiB; a 10-byte stream reads just 10 bytes.
    /// </summary>
    private void ReadFirstBlock(ILinearSpace Space)
    {
      ulong BytesLeft = Space.Size;

      Segment Buffer = new Segment(65536);
      ulong CurrentPos = 0;

      // Read up to buffer size or the rest of the file  
      uint DiskRead = (uint)Buffer.Size;
      if (DiskRead > BytesLeft)
        DiskRead = (uint)BytesLeft;

      Space.ReadData(CurrentPos, DiskRead, Buffer);
    }

    /// <summary>
    /// A read exception is passed to the caller, which turns it into a message; on a stop request
    /// the remaining streams are skipped.
    /// </summary>
    private void ReadAllFileStreams(NTFSFile File, NTFS_FS volume)
    {
      // Enumeate all data streams of the file and read the first block (up to 64k)
      foreach (ILinearSpace DataStreamSpace in File.EnumDataStreams(volume.Space))
      {
        ReadFirstBlock(DataStreamSpace);
        
        if (IsStopping)
          break;
      }
    }

    /// <summary>
    /// A failure while reading $Bitmap is reported as an error message with the exception text, not
    /// thrown.
    /// </summary>
    private void CheckBitmap(NTFS_FS volume)
    {
      NTFSFile Bitmap = volume.Bitmap;

      try
      {
        ReadAllFileStreams(Bitmap, volume);       
      }
      catch (System.Exception ex)
      {
        Emit(ESpaceCheckerMessageType.fscmtError, "Error on reading $Bitmap. Details: " + ex.Message);
      }
    }

    private void CheckMFT(NTFS_FS volume)
    {
      NTFSFile MFT = volume.MFT;

      // Enumeate all data streams of the file and read the first block (up to 64k)
      try
      {
        ReadAllFileStreams(MFT, volume);
      }
      catch (System.Exception ex)
      {
        Emit(ESpaceCheckerMessageType.fscmtError, "Error reading $MFT. Details: " + ex.Message);
      }
    }

    /// <summary>
    /// Enumerating the entries is what reads the directory index; the loop body only handles pause
    /// and stop requests. A failure is emitted with the caller's severity and message prefix.
    /// </summary>
    private void CheckDirContents(NTFS_FS volume, NTFSDirectory dir, ESpaceCheckerMessageType msg_fail_type, string Message)
    {
      // Enumerate all entries (read the contents of $IndexRoot/$INDEX_ALLOCATION)

      try
      {
        foreach (NTFSFileNameAttr FileNameAttr in dir.EnumDirContents(volume.Space))
        {
          EnterPausableSection();
          if (IsStopping) break;
          LeavePausableSection();
        }
      }
      catch (System.Exception ex)
      {
        Emit(msg_fail_type, Message + " Details: " + ex.Message);
      }
    }

    private void CheckRoot(NTFS_FS volume)
    {
      // Enumerate all entries (read the contents of $IndexRoot/$INDEX_ALLOCATION)
      CheckDirContents(volume, volume.Root, ESpaceCheckerMessageType.fscmtError, "Error reading root directory.");
    }

    private void CheckFileRead(NTFS_FS volume, NTFSFile File, ESpaceCheckerMessageType msg_fail_type, string Message)
    {
      try
      {
        ReadAllFileStreams(File, volume);
      }
      catch (System.Exception ex)
      {
        Emit(msg_fail_type, Message + " Details: " + ex.Message);
      }
    }

    /// <summary>
    /// Any failure while building or initialising the directory gives null, which CheckFile reports
    /// as a directory it cannot open.
    /// </summary>
    private NTFSDirectory __OpenDirectory(NTFS_FS volume, ulong mft_ref)
    {
      try
      {
        NTFSDirectory Dir = new NTFSDirectory(volume.BootSector.IndexRecordSize, volume.SectorSize);
        Dir.Initialize(volume.MFT.ReadMFTEntry(mft_ref), volume.Space, volume.MFT); // Read root directory
        return Dir;
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Works like __OpenDirectory for plain files: it swallows exceptions and returns null.
    /// </summary>
    private NTFSFile __OpenFile(NTFS_FS volume, ulong mft_ref)
    {
      try
      {
        NTFSFile Dir = new NTFSFile();

        NTFSFileEntry FileEntry = volume.MFT.ReadMFTEntry(mft_ref);
        Dir.Initialize(FileEntry, volume.Space, volume.MFT);
        return Dir;
      }
      catch
      {
        return null;
      }
    }

    private void CheckFileName(NTFSFile File, string FileName)
    {
      if (!File.HasFileName(FileName))
        Emit(ESpaceCheckerMessageType.fscmtError, "File " + FileName + " has incorrect name.");
    }


    /// <summary>
    /// Opens one system file or directory by MFT reference, reads its streams or enumerates its
    /// entries, then checks its name and each listed stream descriptor. Returns the opened object,
    /// or null if opening failed, in which case the name and stream checks are skipped.
    /// </summary>
    private NTFSFile CheckFile(NTFS_FS volume, ulong mft_ref, string FileName, bool is_file, string[] DataStreamsMustHave)
    {
      NTFSFile File;

      if (is_file)
      {
        File = __OpenFile(volume, mft_ref);
        // Unless the name is $BadClus, the file's streams are read; $BadClus is only sized at the
        // end of JobProc.
        if (File == null)
          Emit(ESpaceCheckerMessageType.fscmtError, "Cannot open file " + FileName + ".");
        else
          if (FileName != "$BadClus")
            CheckFileRead(volume,
                          File,
                          ESpaceCheckerMessageType.fscmtError,
                          "Cannot read the contents of " + FileName + ".");
          
      }
      else
      {
        NTFSDirectory Dir = __OpenDirectory(volume, mft_ref);
        if (Dir == null)
          Emit(ESpaceCheckerMessageType.fscmtError, "Cannot open directory " + FileName + " (MFTREF # " + mft_ref + ")");
        else
          CheckDirContents(volume,
                           Dir, 
                           ESpaceCheckerMessageType.fscmtError,
                           "Cannot read the contents of the directory " + FileName +".");

        // The NTFSDirectory is returned as NTFSFile, which is why JobProc can cast the $Extend
        // result back to NTFSDirectory.
        File = Dir;
      }

      if (File == null) return null;

      CheckFileName(File, FileName);

      // An empty array skips this check.
      foreach (string DataStream in DataStreamsMustHave)
      {
        if (!File.HasDataStreamDescriptor(DataStream))
          Emit(ESpaceCheckerMessageType.fscmtError, "File " + FileName + " nas no data stream " + DataStream);

      }
      
      return File;
    }

    protected override void JobProc(object Context)
    {
      // The constructor passes 2 as TotalActions, matching this call and the one for meta files.
      SetupActionAndIncrement("Checking NTFS structures");

      SetupPercent(0);
      NTFS_FS VolFS;

      try
      {
        // If construction throws, the job reports an error and ends, with the first action at 100
        // percent.
        VolFS = new NTFS_FS(Space);
      }
      catch (System.Exception ex)
      {
        Emit(ESpaceCheckerMessageType.fscmtError, "Error checking NTFS structures. Details: " + ex.Message);
        SetupPercent(100);
        return;
      }
      SetupPercent(100);

      
      SetupActionAndIncrement("Checking meta files...");

      try
      {
        // 0x000: $MFT
        SetupPercent(0);
        // Each step follows the same pattern: check one file, return at once on a stop request,
        // then raise the percent by 10.
        NTFSFile MFT = CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfMFT, "$MFT", true, new string[] { "" });
        if (IsStopping) return;

        SetupPercent(10);


        // 0x005: . (root)
        CheckFile(VolFS, ((ulong)NTFSMetaFiles.cmfRootDirectory), ".", false, new string[] { });
        if (IsStopping) return;

        SetupPercent(20);

        // 0x006: $Bitmap
        NTFSFile Bitmap = CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfBitmap, "$Bitmap", true, new string[] { "" });
        if (IsStopping) return;

        SetupPercent(30);
        // 0x002: $LogFile
        NTFSFile LogFile = CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfLogFile, "$LogFile", true, new string[] { "" });
        if (IsStopping) return;

        SetupPercent(40);
        // 0x003: $Volume
        CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfVolume, "$Volume", true, new string[] { "" });
        if (IsStopping) return;

        SetupPercent(50);
        // 0x004: $AttrDef
        CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfAttrDef, "$AttrDef", true, new string[] { "" });
        if (IsStopping) return;

        SetupPercent(60);
        // 0x007: $Boot (first sector is BIOS parameter block)
        NTFSFile Boot = CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfBoot, "$Boot", true, new string[] { "" });
        if (IsStopping) return;

        SetupPercent(70);
        // 0x008: $BadClus
        NTFSFile BadClus = CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfBadClus, "$BadClus", true, new string[] { "", "$Bad" });
        if (IsStopping) return;

        SetupPercent(80);
        // 0x009: $Secure
        CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfSecure, "$Secure", true, new string[] { "$SDS" });
        if (IsStopping) return;

        SetupPercent(90);
        // 0x00a: $UpCase
        CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfUpCase, "$UpCase", true, new string[] { "" });
        if (IsStopping) return;

        // 0x00b: $Extend
        NTFSDirectory Exted = (NTFSDirectory) CheckFile(VolFS, (ulong)NTFSMetaFiles.cmfExtendDir, "$Extend", false, new string[] { });
        if (IsStopping) return;


        // $Badclus need to be empty. Otherwise bad blocks present on disk
        if (BadClus != null)
        {
          if (BadClus.HasDefaultDataStream)
          {
            if (BadClus != null)
            {
              ILinearSpace BadClusSpace = BadClus.DataStreamDescToLinearSpace(VolFS.Space,
                                                                              BadClus.DefaultDataStreamDescriptor);
              // A non-zero size means the volume has recorded bad clusters; this is raised as a
              // warning, not an error, with the size in bytes.
              if (BadClusSpace.Size != 0)
                Emit(ESpaceCheckerMessageType.fscmtWarning,
                     "$BadClus is not empty. Bad cluster space: " + BadClusSpace.Size + " bytes.");
            }
          }
        }

      }
      finally
      {
        // Runs on every exit from the try, including stop returns and exceptions, so the meta-file
        // action ends at 100 percent.
        SetupPercent(100);
      }

    }
  }

  #endregion
}
