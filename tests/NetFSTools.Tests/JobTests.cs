/*
 * Tests the threaded job base classes. It covers start, pause, resume and stop, with their events
 * and final state, and rejects pause and stop on jobs without the attributes. It checks that a job
 * exception is reported and suppressed, and that events are marshalled onto the thread owning
 * SyncronizationControl. When events go through a control, the owning thread has to pump messages
 * while it waits, or the job thread stays blocked in Invoke.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using NetFSTools;
using Xunit;

namespace NetFSTools.Tests
{
    public class JobTests
    {
        /// <summary>
        /// These attributes allow Pause and Stop. PlainJob lacks them, and those calls throw on it.
        /// </summary>
        [ManageableJobPausable]
        [ManageableJobStopable]
        class CountingJob : ReportableThreadJob
        {
            public int Steps;
            public bool Fail;
            public CountingJob() : base(1, 10) { }
            public void Run() { Start(null); }

            protected override void JobProc(object Context)
            {
                // Sets the action name that the test reads after the job ends.
                SetupActionAndIncrement("Counting");
                if (Fail) throw new InvalidOperationException("job failed");
                // Loops until Stop is requested. EnterPausableSection blocks while paused, so
                // Steps stops growing.
                while (!IsStopping)
                {
                    EnterPausableSection();
                    Steps++;
                    LeavePausableSection();
                    Thread.Sleep(1);
                }
            }
        }

        class PlainJob : ManagableThreadJob
        {
            public int ThreadId;
            public void Run() { Start(null); }
            public int Sleep = 100;
            protected override void JobProc(object Context) { Thread.Sleep(Sleep); }
        }

        [Fact]
        public void JobRunsPausesResumesAndStops()
        {
            CountingJob job = new CountingJob();
            List<string> events = new List<string>();
            job.OnStart += j => events.Add("start");
            job.OnPause += j => events.Add("pause");
            job.OnResume += j => events.Add("resume");
            job.OnStopQuery += j => events.Add("stop");
            job.OnFinish += j => events.Add("finish");
            job.Run();
            Thread.Sleep(50);
            // The job runs for 50 ms and is paused. Steps must not change over the next 100 ms.
            job.Pause();
            int steps = job.Steps;
            Thread.Sleep(100);
            Assert.Equal(steps, job.Steps);
            Assert.Equal(ManageableThreadJobState.Paused, job.State);
            job.Resume();
            job.Stop();
            job.WaitCompletion();
            Assert.Equal(new[] { "start", "pause", "resume" }, events.GetRange(0, 3));
            Assert.Contains("stop", events);
            Assert.Contains("finish", events);
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.Stopped, job.CompleteonStatus);
            Assert.Equal(ManageableThreadJobState.Finished, job.State);
            Assert.Equal("Counting", job.CurrentActionName);
            // A finished job cannot be started again.
            Assert.Throws<InvalidOperationException>(() => job.Run());
        }

        [Fact]
        public void JobIsFinishedWhenWaitCompletionReturns()
        {
            // Repeating a zero-length job 200 times shows that State is already Finished when
            // WaitCompletion returns, with no race against the job thread.
            for (int i = 0; i < 200; i++)
            {
                PlainJob job = new PlainJob { Sleep = 0 };
                job.Run();
                job.WaitCompletion();
                Assert.Equal(ManageableThreadJobState.Finished, job.State);
            }
        }

        [Fact]
        public void JobWithoutAttributesCannotBePausedOrStopped()
        {
            PlainJob job = new PlainJob();
            // Pause throws both before the job starts and while it runs, and Resume throws on a
            // job that never started.
            Assert.Throws<InvalidOperationException>(() => job.Pause());
            job.Run();
            Assert.Throws<InvalidOperationException>(() => job.Pause());
            Assert.Throws<InvalidOperationException>(() => job.Stop());
            job.WaitCompletion();
            Assert.Throws<InvalidOperationException>(() => new CountingJob().Resume());
        }

        [Fact]
        public void JobExceptionIsReportedAndSuppressed()
        {
            // With SuppressJobException set, the exception goes to OnJobException instead of
            // escaping, and the status records UnhandledException.
            CountingJob job = new CountingJob { Fail = true, SuppressJobException = true };
            Exception seen = null;
            job.OnJobException += (j, e) => seen = e;
            job.Run();
            job.WaitCompletion();
            Assert.Equal("job failed", seen.Message);
            Assert.Equal(ManagableThreadJob.JobCompleteonStatus.UnhandledException, job.CompleteonStatus);
        }

        [Fact]
        public void EventsRunOnTheSynchronizationControlThread()
        {
            using (Control control = new Control())
            {
                control.CreateControl();
                // Reading Handle makes sure the window handle exists before events are invoked
                // through the control.
                IntPtr handle = control.Handle;
                CountingJob job = new CountingJob { SyncronizationControl = control };
                int startThread = -1;
                job.OnStart += j => startThread = Thread.CurrentThread.ManagedThreadId;
                job.Run();
                while (startThread == -1) Application.DoEvents();
                job.Stop();
                while (!job.WaitCompletion(10, false)) Application.DoEvents();
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, startThread);

                // null clears the control, and events then run on the job thread
                PlainJob plain = new PlainJob { Sleep = 0, SyncronizationControl = control };
                plain.SyncronizationControl = null;
                plain.OnStart += j => startThread = Thread.CurrentThread.ManagedThreadId;
                plain.Run();
                // Without a control nothing needs pumping, so a plain blocking wait is enough.
                Assert.True(plain.WaitCompletion(10000, false));
                Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, startThread);
            }
        }

        [Fact]
        public void SynchronizationControlCanBeSetWhileAnEventWaitsForIt()
        {
            // the UI thread sets the control while the job thread waits in Invoke for it
            Thread ui = new Thread(() =>
            {
                using (Control control = new Control())
                {
                    control.CreateControl();
                    IntPtr handle = control.Handle;
                    PlainJob job = new PlainJob { Sleep = 0, SyncronizationControl = control };
                    job.Run();
                    // The delay lets the job thread reach its Invoke before the control is set
                    // again. Setting it must not deadlock against that waiting call.
                    Thread.Sleep(200);
                    job.SyncronizationControl = control;
                    while (!job.WaitCompletion(10, false)) Application.DoEvents();
                }
            });
            // As a background thread, a hang cannot keep the test process alive. Join fails the
            // test after 20 seconds instead.
            ui.IsBackground = true;
            ui.Start();
            Assert.True(ui.Join(20000));
        }
    }
}
