/*
 * Base for partition-search jobs that run JobProc on a reporting thread job and publish each
 * result through the OnFoundPartition event. By default that event stores the partition in the
 * shared scanner context.
 */
using System;

namespace NetFSTools
{
  public abstract class PartitionFinder : ReportableThreadJob
  {
    private FSScannerContext __Context;

    public PartitionFinder(FSScannerContext context, uint totalActions, int reportingPeriod)
      : base(totalActions, reportingPeriod)
    {
      this.__Context = context;
      // The default handler adds every reported partition to the context; other subscribers can be
      // added through the event.
      this.OnFoundPartition = new FoundPartitionProc(this.DoFoundPartition);
    }

    protected FSScannerContext Context
    {
      get
      {
        return this.__Context;
      }
    }

    public event FoundPartitionProc OnFoundPartition;

    protected void DoFoundPartition(PartitionFinder finder, PartitionInfo partition)
    {
      this.Context.AddPartitionInfo(partition);
    }

    protected void NotifyFoundPartition(PartitionInfo info)
    {
      // The event delegate and its arguments are passed to the base class's SyncronizedCall.
      base.SyncronizedCall(this.OnFoundPartition, new object[] { this, info });
    }

    public void Start()
    {
      // The job is started with a null context object, so JobProc receives null.
      base.Start(null);
    }

    public delegate void FoundPartitionProc(PartitionFinder finder, PartitionInfo partition);

    public abstract string AlgorithmName
    {
      get;
    }
  }
}
