/*
 * Base for jobs that search for partitions: a subclass reports each partition through
 * NotifyFoundPartition, which raises OnFoundPartition through SyncronizedCall.
 */
namespace NetFSTools
{
  public abstract class PartitionFinder : ReportableThreadJob
  {
    public delegate void FoundPartitionProc(PartitionFinder Finder, PartitionInfo Partition);
    public event FoundPartitionProc OnFoundPartition;

    private FSScannerContext __Context;

    protected FSScannerContext Context
    {
      get
      {
        return __Context;
      }
    }

    public PartitionFinder(FSScannerContext Context, uint TotalActions, int ReportingPeriod)
      : base(TotalActions, ReportingPeriod)
    {
      __Context = Context;
      // Seeding the event means each reported partition reaches Context.AddPartitionInfo before
      // any handler that is added later.
      OnFoundPartition = new FoundPartitionProc(DoFoundPartition);
    }

    protected void DoFoundPartition(PartitionFinder Finder, PartitionInfo Partition)
    {
      Context.AddPartitionInfo(Partition);
    }


    public abstract string AlgorithmName { get; }

    protected void NotifyFoundPartition(PartitionInfo Info)
    {
      SyncronizedCall(OnFoundPartition, this, Info);
    }


    /// <summary>
    /// Starts the job with a null context object.
    /// </summary>
    public void Start()
    {
      Start(null);
    }
  }
}
