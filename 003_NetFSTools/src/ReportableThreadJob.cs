/*
 * Base for background jobs that show progress as an action number out of TotalActions plus a
 * percent within that action. OnReportNotify is raised on each timer tick, on each new action and
 * on finish. The timer exists only for a positive ReportPeriod; DoOnStart enables it, and
 * DoOnFinish disables and disposes it.
 */
namespace NetFSTools
{
  using System;
  using System.Timers;

  public abstract class ReportableThreadJob : ManagableThreadJob
  {
    public delegate void OnReportNotifyProc(ReportableThreadJob Sender);

    private string __CurrentActionName;
    private uint __CurrentAction;
    private uint __TotalActions;
    private uint __CurrentActionPercent;
    /// <summary>
    /// Grows by the timer interval on each tick, so it counts in whole periods and stays 0 when
    /// there is no timer.
    /// </summary>
    private long __MillisecondsPassed;
    private Timer __ReportTimer;

    public event OnReportNotifyProc OnReportNotify;


    public ReportableThreadJob(uint TotalActions, int ReportPeriod)
    {
      __CurrentActionName = "Initialized";
      __TotalActions = TotalActions;
      __CurrentAction = 0;
      __CurrentActionPercent = 0;


      if (ReportPeriod > 0)
      {
        __ReportTimer = new Timer();
        // The empty handler is attached only when a timer exists; otherwise OnReportNotify stays
        // null until a caller subscribes.
        OnReportNotify = new OnReportNotifyProc(DoOnReportNotify);

        __ReportTimer.Interval = ReportPeriod;
        __ReportTimer.Elapsed += new ElapsedEventHandler(__ReportTimer_Elapsed);
      }
    }

    private void __ReportTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
      __MillisecondsPassed += (long)__ReportTimer.Interval;

      if (OnReportNotify != null)
        SyncronizedCall(OnReportNotify, this);
    }

    public long MillisecondsPassed
    {
      get
      {
        return __MillisecondsPassed;
      }
    }

    public int ReportPeriod
    {
      get
      {
        if (__ReportTimer != null)
          return (int)__ReportTimer.Interval;

        // -1 marks a job built with a non-positive ReportPeriod, which has no timer.
        return -1;
      }
    }

    protected override void DoOnFinish(ManagableThreadJob Job)
    {
      // The last notification goes out before the base finish handling and before the timer stops.
      if (OnReportNotify != null) OnReportNotify(this);
      base.DoOnFinish(Job);

      if (__ReportTimer != null)
      {
        __ReportTimer.Enabled = false;
        __ReportTimer.Dispose();
      }
    }

    protected override void DoOnStart(ManagableThreadJob Job)
    {
      base.DoOnStart(Job);

      if (__ReportTimer != null)
        __ReportTimer.Enabled = true;
    }

    protected void DoOnReportNotify(ReportableThreadJob Sender)
    {
      
    }

    public string CurrentActionName
    {
      get
      {
        return __CurrentActionName;
      }
    }

    public uint CurrentActionPercent
    {
      get
      {
        return __CurrentActionPercent;
      }
    }

    public uint TotalActions
    {
      get
      {
        return __TotalActions;
      }
      protected set
      {
        __TotalActions = value;
      }
    }

    public uint CurrentAction
    {
      get
      {
        return __CurrentAction;
      }
    }


    protected void SetupActionAndIncrement(string ActionName)
    {
      // Example: with TotalActions 2, the first two calls set CurrentAction to 1 and then 2, and a
      // third call throws.
      if (__CurrentAction == __TotalActions)
        throw new InvalidOperationException("Invalid total operations value or invalid action increment");

      __CurrentAction += 1;
      __CurrentActionName = ActionName;
      __CurrentActionPercent = 0;

      SyncronizedCall(OnReportNotify, this);
    }

    protected void SetupPercent(uint Percent)
    {
      // Only stores the value; listeners see it on the next tick, the next action or the finish.
      __CurrentActionPercent = Percent;
    }
  }
}
