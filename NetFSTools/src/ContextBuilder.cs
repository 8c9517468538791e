/*
 * Runs a structure scan and then each partition finder in sequence on this job's thread, blocking
 * on each child until it completes. The running child is held in __CurrentJob under __StateLock:
 * each child's start handler sets it and its finish handler clears it, and the pause, resume and
 * stop overrides forward to it. Each child's percent is copied into this job's current action.
 * Scanner reports also update ScannerSpeed from the change in position and elapsed time since the
 * previous report.
 */
using Common;
using System;
using System.Collections.Generic;

namespace NetFSTools
{
  /// <summary>
  /// Runs the whole scan: first the structure scanner, then each partition finder in turn, passing
  /// pause, resume and stop to whichever job is running.
  /// </summary>
  [ManageableJobPausable]
  [ManageableJobStopable]
  public class ContextBuilder : ReportableThreadJob
  {
    private readonly FSScannerContext __Context;
    private readonly FSScanner __Scanner;
    private readonly object __StateLock = new object();    
    private readonly List<PartitionFinder> __PartitionFinders;
    private ManagableThreadJob __CurrentJob;
    private ulong __LastScannerPosition;
    private long __LastMillisValue;

    public ContextBuilder(FSScannerContext context, IEnumerable<FSStructureValidator> validators, IReadOnlyCollection<PartitionFinder> partitionFinders)
      : base((uint)(partitionFinders.Count + 1), 500)
    {
      this.__Context = context;
      this.__Scanner = new FSScanner(this.__Context, 1000);
      foreach (FSStructureValidator validator in validators)
      {
        this.__Scanner.RegisterStructureValidator(validator);
      }
      // Handlers are attached before the scanner can start, so its start handler registers it as
      // the current job.
      this.__Scanner.OnReportNotify += this.__Scanner_OnReportNotify;
      this.__Scanner.OnStart += this.__Scanner_OnStart;
      this.__Scanner.OnFinish += this.__Scanner_OnFinish;

      this.__PartitionFinders = new List<PartitionFinder>(partitionFinders);
    }

    public FSScannerContext Context
    {
      get
      {
        return this.__Context;
      }
    }

    public ulong CurrentScannerPosition
    {
      get
      {
        return this.__Scanner.CurrentScannerPosition;
      }
    }

    public uint StructuresFound
    {
      get
      {
        return this.__Scanner.StructuresFound;
      }
    }


    /// <summary>
    /// Measured in scanner position units per millisecond and set only by scanner reports, so it
    /// keeps its last value once the scan ends.
    /// </summary>
    public ulong ScannerSpeed { get; private set; }

    private void __Scanner_OnReportNotify(ReportableThreadJob sender)
    {
      this.SetupPercent(sender.CurrentActionPercent);
      try
      {
        // Speed is position change per millisecond; the casts to double make a zero interval give
        // infinity or NaN, not DivideByZeroException.
        this.ScannerSpeed = (ulong)(((this.__Scanner.CurrentScannerPosition - this.__LastScannerPosition) * 1.0) / ((sender.MillisecondsPassed - this.__LastMillisValue) * 1.0));
      }
      catch (DivideByZeroException)
      {
        //-- data not yet changed
        ScannerSpeed = 0;
      }
      // Stored after the speed is computed, so the next report measures only the change since this
      // one. Example: position 10,000 at 500 ms, then 30,000 at 1,000 ms, gives 20,000 / 500 = 40.
      this.__LastMillisValue = sender.MillisecondsPassed;
      this.__LastScannerPosition = __Scanner.CurrentScannerPosition;
    }

    protected override void DoOnPause(ManagableThreadJob job)
    {
      base.DoOnPause(job);
      lock (this.__StateLock)
      {
        // The current job is read under the lock because start and finish handlers change it from
        // the jobs' own threads.
        ManagableThreadJob cj = this.__CurrentJob;
        if (cj == null)
        {
          return;
        }
        cj.Pause();
      }
    }

    protected override void DoOnResume(ManagableThreadJob job)
    {
      base.DoOnResume(job);
      lock (this.__StateLock)
      {
        ManagableThreadJob cj = this.__CurrentJob;
        if (cj == null)
        {
          return;
        }
        cj.Resume();
      }
    }

    protected override void DoOnStopQuery(ManagableThreadJob job)
    {
      base.DoOnStopQuery(job);
      lock (this.__StateLock)
      {
        ManagableThreadJob cj = this.__CurrentJob;
        if (cj == null)
        {
          return;
        }
        cj.Stop();
      }
    }

    protected override void JobProc(object context)
    {
      this.SetupActionAndIncrement(Str.Get("ContextBuilder_ScanningDrives"));
      this.__Scanner.Start();
      // Blocks until the scan finishes; a stop during the scan returns before any finder runs.
      this.__Scanner.WaitCompletion();
      if (this.IsStopping)
      {
        return;
      }
      //-- partitions search
      foreach (PartitionFinder bpf in this.__PartitionFinders)
      {
        this.SetupActionAndIncrement(Str.Get("ContextBuilder_SearchingPartitionsByMethod", bpf.AlgorithmName));
        bpf.OnReportNotify += this.PartitionFinder_OnReportNotify;
        bpf.OnStart += this.PartitionFinder_OnStart;
        bpf.OnFinish += this.PartitionFinder_OnFinish;
        // Waiting on each finder before starting the next keeps at most one child running, so the
        // single __CurrentJob field is enough.
        bpf.Start();
        bpf.WaitCompletion();
        if (this.IsStopping)
        {
          return;
        }
      }
    }

    public void Start()
    {
      this.Start(null);
    }

    private void PartitionFinder_OnFinish(ManagableThreadJob job)
    {
      lock (this.__StateLock)
      {
        // With no current job, pause, resume and stop act only on this job until the next child
        // starts and picks up the state in its start handler.
        this.__CurrentJob = null;
      }
    }

    private void __Scanner_OnFinish(ManagableThreadJob job)
    {
      lock (this.__StateLock)
      {
        this.__CurrentJob = null;
      }
    }

    private void PartitionFinder_OnStart(ManagableThreadJob job)
    {
      lock (this.__StateLock)
      {
        this.__CurrentJob = job;
        // A pause or stop that arrived before this job started is applied to it now, so it is not
        // lost.
        if (State == ManageableThreadJobState.Paused)
        {
          this.__CurrentJob.Pause();
        }
        if (IsStopping)
        {
          this.__CurrentJob.Stop();
        }
      }
    }

    private void __Scanner_OnStart(ManagableThreadJob job)
    {
      lock (this.__StateLock)
      {
        this.__CurrentJob = job;
        if (State == ManageableThreadJobState.Paused)
        {
          this.__CurrentJob.Pause();
        }
        if (IsStopping)
        {
          this.__CurrentJob.Stop();
        }
      }
    }

    private void PartitionFinder_OnReportNotify(ReportableThreadJob sender)
    {
      // Finders report only percent; the action text was already set when the finder began.
      this.SetupPercent(sender.CurrentActionPercent);
    }
  }
}
