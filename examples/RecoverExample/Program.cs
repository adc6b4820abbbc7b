// Recovers the files of an NTFS image: lists the partitions, scans the image, takes the NTFS
// partition from the table (the whole image when it has none, the partition finder when the
// table is gone), rebuilds the tree, prints it and recovers every file.
// Usage: RecoverExample.exe <image> <output folder>
using System;
using System.Collections.Generic;
using System.Linq;
using NetFSTools;

/// <summary>
/// Program
/// </summary>
class Program
{
    /// <summary>
    /// Walks the rebuilt tree depth first. Each child of dir goes on its own line, files with their
    /// size and deleted items with a marker. Each directory is recursed into with two more spaces
    /// of indent, so the printout nests as the tree does.
    /// </summary>
    static void Print(FileSystemBlock block, FSDirectoryItem dir, string indent)
    {
        foreach (FSItem item in block.ChildrenFor(dir))
        {
            // Only file items carry a size, so directories print their name alone.
            string size = item is FSFileItem ? " (" + FSHelpers.FriendlySizeStr(((FSFileItem)item).SizeValue) + ")" : "";
            Console.WriteLine(indent + item.NameStr + size + (item.IsDeleted ? " [deleted]" : ""));
            if (item is FSDirectoryItem)
                Print(block, (FSDirectoryItem)item, indent + "  ");
        }
    }

    /// <summary>
    /// Returns 2 on a wrong argument count and 1 when no partition can be found; otherwise it
    /// returns 0 once the recovery job has completed. The steps run in order on one open image:
    /// list the table, scan, pick the partition, rebuild its tree, print it, then recover into the
    /// output folder.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("Usage: RecoverExample.exe <image> <output folder>");
            return 2;
        }
        // The using block keeps the image open through every step below, including the recovery
        // job, and closes it at the end. The 512 here is the same value the scanner context is
        // given.
        using (OSFileSpace disk = new OSFileSpace(args[0], OSFileOpenMode.omReadOnly, 512))
        {
            List<PartitionInfo> partitions = new List<PartitionInfo>();
            // A missing table is not fatal: the error is printed and the list stays empty. An
            // empty list later sends the choice to the whole-image NTFS check.
            try
            {
                partitions.AddRange(PartitionTable.EnumPartitions(disk));
            }
            catch (PartitionTableError e)
            {
                Console.WriteLine("No partition table: " + e.Message);
            }
            foreach (PartitionInfo p in partitions)
                Console.WriteLine(p.FriendlyPartitionType + " at sector " + p.StartingSector + ", " + p.FriendlyPartitionSize);

            Console.WriteLine("Scanning...");
            // The context is shared with later steps: the partition finder and the NTFS builder
            // are both handed it, and the finder's result is read back from context.Partitions.
            FSScannerContext context = new FSScannerContext(disk, 512);
            FSScanner scanner = new FSScanner(context, 0);
            // The validators are registered before Start. Besides the two record kinds, a file
            // signature matching the ASCII bytes %PDF- is registered under the extension pdf.
            scanner.RegisterStructureValidator(new MFTRecordValidator());
            scanner.RegisterStructureValidator(new INDXRecordValidator());
            scanner.RegisterStructureValidator(new BaseFileSignatureValidator(System.Text.Encoding.ASCII.GetBytes("%PDF-"), "pdf"));
            scanner.Start();
            // WaitCompletion blocks until the scan ends, so StructuresFound is read on the
            // finished scan.
            scanner.WaitCompletion();
            Console.WriteLine(scanner.StructuresFound + " structures found");

            PartitionInfo partition;
            // The first NTFS entry of the table wins. With an empty table, the whole image is
            // tried as NTFS from sector 0. Otherwise the finder searches, and this includes a
            // table whose entries hold no NTFS partition at all.
            if (partitions.Any(p => p.PartitionType == EPartitionType.NTFSPartition))
                partition = partitions.First(p => p.PartitionType == EPartitionType.NTFSPartition);
            else if (partitions.Count == 0 && IsNTFS(disk))
                partition = new PartitionInfo { StartingSector = 0, SectorCount = (uint)disk.ClusterCount, PartitionType = EPartitionType.NTFSPartition };
            else
            {
                // Only the first partition the finder adds to the shared context is used; if it
                // adds none, the program ends with exit code 1.
                ArtificialPartitionFinder finder = new ArtificialPartitionFinder(context, 1, 0);
                finder.Start();
                finder.WaitCompletion();
                if (context.Partitions.Count == 0)
                {
                    Console.WriteLine("No partition found");
                    return 1;
                }
                partition = context.Partitions[0];
                Console.WriteLine("Partition found at sector " + partition.StartingSector);
            }

            NTFSProvider provider = new NTFSProvider();
            FileSystemBlock block = new FileSystemBlock(provider, partition, disk);
            NTFSBlockBuilder builder = new NTFSBlockBuilder(0);
            // The cluster size is passed as unknown to the builder. Print runs only after
            // WaitCompletion returns, so it walks the finished tree.
            builder.Start(block, context, provider, CommonConstants.CLUSTER_SIZE_UNKNOWN);
            builder.WaitCompletion();
            Print(block, block.RootDirectory, "");

            RecoverJob job = new RecoverJob(0);
            // Both handlers are attached before Start, so every file reports either success or its
            // exception message.
            job.OnRecoverFileOk += (j, b, item, name) => Console.WriteLine("Recovered " + name);
            job.OnRecoverFileError += (j, b, item, name, e) => Console.WriteLine("Failed    " + name + ": " + e.Message);
            job.Start(block, new RecoverJob.RecoverAllAutoConfiguration(block, job) { RecoverFolderName = args[1] });
            job.WaitCompletion();
        }
        return 0;
    }

    /// <summary>
    /// Tests the whole image by constructing an NTFS_FS on it: a completed constructor gives true
    /// and an NTFSException gives false. Any other exception reaches Main.
    /// </summary>
    static bool IsNTFS(OSFileSpace disk)
    {
        try { new NTFS_FS(disk); return true; }
        catch (NTFSException) { return false; }
    }
}
