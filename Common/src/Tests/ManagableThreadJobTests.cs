using System;
using System.Threading;
using NUnit.Framework;

namespace Common.Tests
{
  [TestFixture]
  public class ManagableThreadJobTests
  {
    [ManageableJobPausable]
    [ManageableJobStopable]
    private class CountingJob : ManagableThreadJob
    {
      public int Steps;
      public CountingJob() : base(false) { }

      protected override void JobProc(object context)
      {
        while (!IsStopping)
        {
          EnterPausableSection();
          Interlocked.Increment(ref Steps);
          LeavePausableSection();
          Thread.Sleep(1);
        }
      }
    }

    /// <summary>Carries no attribute, so Stop and Pause must leave it alone.</summary>
    private class PlainJob : ManagableThreadJob
    {
      public readonly ManualResetEvent Go = new ManualResetEvent(false);
      public bool SawStop;
      public PlainJob() : base(true) { }

      protected override void JobProc(object context)
      {
        Go.WaitOne();
        SawStop = IsStopping;
        if (context is Exception e) throw e;
      }
    }

    private static void WaitFor(Func<bool> condition)
    {
      for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10);
      Assert.IsTrue(condition(), "timed out");
    }

    [Test]
    public void PauseHoldsTheJobUntilResumeAndStopEndsItEvenWhenPaused()
    {
      var job = new CountingJob();
      int started = 0, finished = 0;
      job.OnStart += j => started++;
      job.OnFinish += j => finished++;
      job.Start(null);
      WaitFor(() => job.Steps > 0);

      job.Pause();
      Assert.AreEqual(ManageableThreadJobState.Paused, job.State);
      Thread.Sleep(50);
      int held = job.Steps;
      Thread.Sleep(100);
      Assert.AreEqual(held, job.Steps, "a paused job went on");

      job.Resume();
      Assert.AreEqual(ManageableThreadJobState.Running, job.State);
      WaitFor(() => job.Steps > held);

      job.Pause();
      job.Stop();
      job.WaitCompletion();
      Assert.AreEqual(ManageableThreadJobState.Finished, job.State);
      Assert.AreEqual(JobCompleteonStatus.Stop, job.CompleteonStatus);
      Assert.AreEqual(1, started);
      Assert.AreEqual(1, finished);
      Assert.Throws<InvalidOperationException>(() => job.Start(null));
    }

    [Test]
    public void UnmarkedJobIgnoresStopAndPauseAndCompletes()
    {
      var job = new PlainJob();
      job.Start(null);
      job.Pause();
      job.Stop();
      Assert.AreEqual(ManageableThreadJobState.Running, job.State);
      job.Go.Set();
      job.WaitCompletion();
      Assert.IsFalse(job.SawStop);
      Assert.AreEqual(JobCompleteonStatus.Complete, job.CompleteonStatus);
    }

    [Test]
    public void ExceptionFromJobProcGoesToOnUnhandledException()
    {
      var job = new PlainJob();
      var thrown = new InvalidOperationException("job failed");
      ManagableThreadJob reportedJob = null;
      Exception reported = null;
      ManagableThreadJob.UnhandledExceptionProc handler = (j, e) => { reportedJob = j; reported = e; };
      ManagableThreadJob.OnUnhandledException += handler;
      try
      {
        job.Go.Set();
        job.Start(thrown);
        job.WaitCompletion();
      }
      finally
      {
        ManagableThreadJob.OnUnhandledException -= handler;
      }
      Assert.AreSame(job, reportedJob);
      Assert.AreSame(thrown, reported);
      Assert.AreEqual(JobCompleteonStatus.Error, job.CompleteonStatus);
    }
  }
}
