/*
 * Checks a FAT volume by reading its boot sector from cluster 0, identifying the FAT type, and
 * comparing the FAT copies with each other sector by sector. The boot sector is read through both
 * the FAT16 and FAT32 layouts, and the FAT32 field gives the FAT length only when the FAT16 one is
 * zero. Sampled sectors each get a score for how many copy pairs match, and the mean score against
 * MIN_FAT_EQUAL sets IsPartitionOK. The same file holds a fixed-size ring buffer that overwrites
 * its oldest entry once full.
 */
namespace NetFSTools
{
  using System;
  using System.Runtime.InteropServices;

  public class FATCheckerJob : BaseSpaceCheckerJob
  {
    /// <summary>
    /// Sets the sampling stride below; it is not an exact count of sampled sectors.
    /// </summary>
    private static int CHECK_MAX_FAT_SECTORS = 100;
    private static float MIN_FAT_EQUAL = 0.75f;


    private bool __PartitionOK;

    /// <summary>
    /// Two actions are declared, one for each SetupActionAndIncrement call in JobProc; a third call
    /// would throw.
    /// </summary>
    public FATCheckerJob(IClusterSpace Space, int ReportPeriod)
      : base(Space, 2, ReportPeriod)
    { }


    protected override void JobProc(object Context)
    {
      SetupActionAndIncrement("Checking FAT boot sector...");
      Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking FAT boot sector...");

      SetupPercent(0);

      FATStruc.EFatType FatType = FATStruc.EFatType.ftFAT12;
      Segment BootSectorSeq = new Segment((uint)Space.ClusterSize);

      Space.ReadClusters(0, 1, BootSectorSeq);

      // When the boot sector is not recognised, only the invalid-boot-sector error is emitted and
      // IsPartitionOK keeps its previous value.
      if ( FATStruc.DetermineFatType(BootSectorSeq, ref FatType) )
      {
        SetupActionAndIncrement("Checking main FAT structures...");
        Emit(ESpaceCheckerMessageType.fscmtNotify, "Checking main FAT structures...");

        FATStruc.SFAT16BootSector Fat16Boot = (FATStruc.SFAT16BootSector)Marshal.PtrToStructure(BootSectorSeq.Data, typeof(FATStruc.SFAT16BootSector));
        FATStruc.SFAT32BootSector Fat32Boot = (FATStruc.SFAT32BootSector)Marshal.PtrToStructure(BootSectorSeq.Data, typeof(FATStruc.SFAT32BootSector));

        if (Fat16Boot.bpb.fats != 0)
        {
          int FATEntEquSectors = 0;
          long RootDirEquSectors = ((long) Fat16Boot.bpb.root_entries*32 +
                                    (long) (Fat16Boot.bpb.bytes_per_sector - 1))/Fat16Boot.bpb.bytes_per_sector;

          int FATSize = Fat16Boot.bpb.sectors_per_fat;

          if (FATSize == 0)
            FATSize = (int) Fat32Boot.ebpb.fat_size_in_sectors;

          // check 100 sectors of FAT table per block.
          int read_each = 1;
          // Example: FATSize 250 gives (249)/100 = 2, so sectors 0, 2, ..., 248 are read, 125
          // blocks; a FATSize of 101 or less keeps stride 1.
          if (FATSize > CHECK_MAX_FAT_SECTORS)
            read_each = (FATSize - 1)/CHECK_MAX_FAT_SECTORS;

          int[] FatCopyStart = new int[Fat16Boot.bpb.fats];
          Segment[] FatCopyData = new Segment[Fat16Boot.bpb.fats];

          int i;

          for (i = 0; i < Fat16Boot.bpb.fats; i++)
          {
            // The copies lie back to back after the reserved area, so copy i begins FATSize
            // sectors after copy i-1.
            FatCopyStart[i] = Fat16Boot.bpb.reserved_sectors + i*FATSize;
            FatCopyData[i] = new Segment((uint) Space.ClusterSize);
          }


          int fat_sec = 0;
          Single EqCount = 0;
          int Blocks = 0;

          bool FatReadError = false;

          while (fat_sec < FATSize)
          {
            SetupPercent((uint)(fat_sec * 100 / FATSize));

            for (i = 0; i < Fat16Boot.bpb.fats; i++)
            {
              try
              {
                Space.ReadClusters((ulong) (FatCopyStart[i] + fat_sec), 1, FatCopyData[i]);
              }
              catch (Exception)
              {
                Emit(ESpaceCheckerMessageType.fscmtError, "Fat copy #" + (i + 1) + " read error");
                FatReadError = true;
                // The remaining copies are not read for this sector, and the flag on its own makes
                // IsPartitionOK false at the end.
                break;
              }
            }

            int equ = 0;

            // Counts matching pairs; the block adds their share of all pairs, so two copies add 0
            // or 1 and three add a third per matching pair. A single copy has nothing to differ
            // from.
            for (int j = 0; j < Fat16Boot.bpb.fats - 1; j++)
            {
              for (int k = j + 1; k < Fat16Boot.bpb.fats; k++)
              {
                if (FatCopyData[j].IsMemEqual(FatCopyData[k]))
                  equ++;
              }
            }

            // Each block adds a value from 0 to 1, equ divided by the pair count n(n-1)/2; for
            // example, three copies with one matching pair add 1/3.
            EqCount += Fat16Boot.bpb.fats > 1 ? equ * 2.0f / (Fat16Boot.bpb.fats * (Fat16Boot.bpb.fats - 1)) : 1;
            fat_sec += read_each;
            Blocks++;
          }

          __PartitionOK = false;
          if (!FatReadError)
          {
            // Mean over all blocks; for example, two copies that match in 80 of 100 blocks give
            // 0.8, which passes the 0.75 threshold.
            if (EqCount*1.0/Blocks < MIN_FAT_EQUAL)
              Emit(ESpaceCheckerMessageType.fscmtError, "Fat copies are different");
            else
              __PartitionOK = true;
          }
        }

        SetupPercent(100);

        return;
      }

      Emit(ESpaceCheckerMessageType.fscmtError, "Invalid FAT boot sector");

    }

    public bool IsPartitionOK
    {
      get
      {
        return __PartitionOK;
      }
    }
  };

  #region Circular Queue for Bad Blocks
  /// <summary>
  /// Add overwrites the oldest slot once the queue is full, and the indexer counts from the oldest
  /// element.
  /// </summary>
  public class CircularQueue<T>
  {
    T[] __Elements;
    int __CurrentAddPosition = 0;

    int __ElementCount = 0;

    /// <summary>
    /// Offset of the oldest element; it stays 0 until the first wrap, then follows the next write
    /// position.
    /// </summary>
    int __Shift = 0;
    Boolean __Shifting = false;

    public CircularQueue(int Size)
    {
      __Elements = new T[Size];

      __CurrentAddPosition = 0;

      __ElementCount = 0;

      __Shift = 0;
      __Shifting = false;
    }

    public void Fill(T DefElement)
    {
      for (int i = 0; i < __Elements.Length; i++)
        Add(DefElement);
    }

    public void Add(T Value)
    {
      __Elements[__CurrentAddPosition] = Value;
      __CurrentAddPosition++;
      if (__ElementCount < __Elements.Length)
        __ElementCount++;

      if (__CurrentAddPosition >= __Elements.Length)
      {
        __CurrentAddPosition = 0;
        __Shifting = true;
      }

      // After a wrap the next write slot holds the oldest value. Example with capacity 3: after a,
      // b, c, d the array is [d, b, c], the shift is 1, and this[0..2] give b, c, d.
      if (__Shifting)
        __Shift = __CurrentAddPosition;
    }

    public T this[int index]
    {
      get
      {
        // The bound is the capacity, not ElementCount, so before the queue fills, an index past
        // the added items returns the default of T; a negative index gets past this check and
        // fails on the array access.
        if (index < __Elements.Length)
        {
          int i = (index + __Shift) % __Elements.Length;

          return __Elements[i];
        }
        else
          throw new IndexOutOfRangeException();
      }
    }

    public int ElementCount
    {
      get
      {
        return __ElementCount;
      }
    }

    public int Capacity
    {
      get
      {
        return __Elements.Length;
      }
    }
  };

  #endregion
}
