using System;
using System.Threading;
using System.Reflection;
namespace NetFSTools
{
    /// <summary>
    /// thread job base class
    /// </summary>
    public abstract class ManagableThreadJob
    {
        /// <summary>
        /// INTERNAL
        /// </summary>
        ManageableThreadJobState __State = ManageableThreadJobState.NotStarted;
        /// <summary>
        /// INTERNAL
        /// </summary>
        Thread __TargetThread = null;
        /// <summary>
        /// INTERNAL
        /// </summary>
        bool __SuppressJobException = false;

        /// <summary>
        /// job complete status
        /// </summary>
        public enum JobCompleteonStatus
        { 
            /// <summary>
            /// job was not complette
            /// </summary>
            Incomplete,
            /// <summary>
            /// job was completed by itself
            /// </summary>
            Normal,
            /// <summary>
            /// job was completed by caller
            /// </summary>
            Stopped,
            /// <summary>
            /// job was completed due to unhandled exception
            /// </summary>
            UnhandledException
        }
        /// <summary>
        /// INTERNAL
        /// </summary>
        JobCompleteonStatus __CompleteonStatus = JobCompleteonStatus.Incomplete;
        /// <summary>
        /// delegate type for finish event
        /// </summary>
        /// <param name="Job"></param>
        public delegate void OnFinishProc(ManagableThreadJob Job);
        /// <summary>
        /// delegate type for start event
        /// </summary>
        /// <param name="Job"></param>
        public delegate void OnStartProc(ManagableThreadJob Job);
        /// <summary>
        /// delegate type for job exception event
        /// </summary>
        /// <param name="Job"></param>
        /// <param name="Exception"></param>
        public delegate void OnJobExceptionProc(ManagableThreadJob Job, Exception Exception);

        /// <summary>
        /// delegate type for Pause event
        /// </summary>
        /// <param name="Job"></param>
        public delegate void OnPauseProc(ManagableThreadJob Job);
        /// <summary>
        /// delegate type for Resume event
        /// </summary>
        /// <param name="Job"></param>
        public delegate void OnResumeProc(ManagableThreadJob Job);
        /// <summary>
        /// delegate type for OnStopQuery event
        /// </summary>
        /// <param name="Job"></param>
        public delegate void OnStopQueryProc(ManagableThreadJob Job);

        /// <summary>
        /// unhandled exeption handler - a static event
        /// !!! MUST BE HANDLED ON STATIC LEVEL, THIS HANDLER IS VERY IMPORT
        /// TO HANDLE WHEN DEBUGGING YOUR CODE !!!
        /// </summary>
        public static event OnJobExceptionProc OnUnhandledException;

        /// <summary>
        /// INTERNAL
        /// </summary>
        OnFinishProc      __OnFinishClient;
        /// <summary>
        /// INTERNAL
        /// </summary>
        OnStartProc       __OnStartClient;
        /// <summary>
        /// INTERNAL
        /// </summary>
        OnJobExceptionProc __OnJobExceptionClient;
        /// <summary>
        /// INTERNAL
        /// </summary>
        OnPauseProc       __OnPauseClient;
        /// <summary>
        /// INTERNAL
        /// </summary>
        OnResumeProc      __OnResumeClient;
        /// <summary>
        /// INTERNAL
        /// </summary>
        OnStopQueryProc   __OnStopQueryClient;

        /// <summary>
        /// job complete event
        /// </summary>
        public event OnFinishProc OnFinish
        {
            add { __OnFinishClient += value; }
            remove { __OnFinishClient -= value; }
        }
        /// <summary>
        /// job start event
        /// </summary>
        public event OnStartProc OnStart
        {
            add { __OnStartClient += value; }
            remove { __OnStartClient -= value; }
        }
        /// <summary>
        /// job exception event
        /// </summary>
        public event OnJobExceptionProc OnJobException
        {
            add { __OnJobExceptionClient += value; }
            remove { __OnJobExceptionClient -= value; }
        }
        /// <summary>
        /// job pause event
        /// </summary>
        public event OnPauseProc OnPause
        {
            add { __OnPauseClient += value; }
            remove { __OnPauseClient -= value; }
        }
        /// <summary>
        /// job resume event
        /// </summary>
        public event OnResumeProc OnResume
        {
            add { __OnResumeClient += value; }
            remove { __OnResumeClient -= value; }
        }
        /// <summary>
        /// job stop event
        /// </summary>
        public event OnStopQueryProc OnStopQuery
        {
            add { __OnStopQueryClient += value; }
            remove { __OnStopQueryClient -= value; }
        }

        /// <summary>
        /// internal - friendly to derived classes, must be implemented
        /// by derived classes
        /// </summary>
        /// <param name="Context"></param>
        protected abstract void JobProc(object Context);
        /// <summary>
        /// INTERNAL
        /// </summary>
        EventWaitHandle __FinishEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// INTERNAL
        /// </summary>
        EventWaitHandle __StopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// INTERNAL
        /// </summary>
        Semaphore __PauseSemaphore = new Semaphore(1, 1);
        /// <summary>
        /// INTERNAL
        /// </summary>
        AutoResetEvent startedEvent = new AutoResetEvent(false);
        /// <summary>
        /// INTERNAL
        /// </summary>
        Semaphore __SyncControlSemaphore = new Semaphore(1, 1);

        /// <summary>
        /// constructor
        /// </summary>
        public ManagableThreadJob()
        {
            // Default handlers are added first so the delegates are never null and can be invoked
            // without checks.
            __TargetThread = new Thread(__ThreadProc);
            __OnFinishClient       = new OnFinishProc(DoOnFinish);
            __OnStartClient        = new OnStartProc(DoOnStart);
            __OnJobExceptionClient = new OnJobExceptionProc(DoOnJobException);
            __OnPauseClient        = new OnPauseProc(DoOnPause);
            __OnResumeClient       = new OnResumeProc(DoOnResume);
            __OnStopQueryClient    = new OnStopQueryProc(DoOnStopQuery);
        }

        /// <summary>
        /// syncronization control
        /// sets the control used for syncronizig job events with control
        /// UI access in Windows.Forms patterns
        /// </summary>
        public System.Windows.Forms.Control SyncronizationControl
        {
            get { return __SyncronizationControl; }
            set
            {
                // The semaphore keeps SyncronizedCall from reading the targets halfway through a
                // change; setting a control clears any WPF dispatcher so only one target is
                // active, and null clears the control.
                __SyncControlSemaphore.WaitOne();
                __WPFSyncronizationDispatcher = null;
                if (__SyncronizationControl != null)
                    __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
                __SyncronizationControl = value;
                // The handler drops the reference once the control is disposed so later calls run
                // directly.
                if (__SyncronizationControl != null)
                    __SyncronizationControl.Disposed += new EventHandler(__SyncronizationControl_Disposed);
                __SyncControlSemaphore.Release();                
            }
        }

        /// <summary>
        /// syncronization control
        /// sets the control used for syncronizig job events with control
        /// UI access in WPF patterns
        /// </summary>
        public System.Windows.Threading.Dispatcher WPFSyncronizationDispatcher
        {
            get { return __WPFSyncronizationDispatcher; }
            set
            {
                __SyncControlSemaphore.WaitOne();
                __WPFSyncronizationDispatcher = value;
                if (__SyncronizationControl != null)
                {
                    // Removing with a new delegate of the same target and method detaches the
                    // handler added by the control setter.
                    __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
                    __SyncronizationControl = null;
                }
                __SyncControlSemaphore.Release();                
            }
        }

        System.Windows.Threading.Dispatcher __WPFSyncronizationDispatcher = null;
        System.Windows.Forms.Control __SyncronizationControl = null;

        /// <summary>
        /// job state
        /// </summary>
        public ManageableThreadJobState State
        {
            get { return __State; }
        }

        void __SyncronizationControl_Disposed(object sender, EventArgs e)
        {
            __SyncronizationControl.Disposed -= new EventHandler(__SyncronizationControl_Disposed);
            __SyncronizationControl = null;
        }

        #region event dispatchers
        /// <summary>
        /// INTERNAL, derived classes can override it
        /// </summary>
        /// <param name="Job"></param>
        protected virtual void DoOnFinish(ManagableThreadJob Job)
        {
        }
        /// <summary>
        /// INTERNAL, derived classes can override it
        /// </summary>
        /// <param name="Job"></param>
        protected virtual void DoOnStart(ManagableThreadJob Job)
        {
        }
        /// <summary>
        /// INTERNAL, derived classes can override it
        /// </summary>
        /// <param name="Job"></param>
        protected virtual void DoOnStopQuery(ManagableThreadJob Job)
        {
        }
        /// <summary>
        /// INTERNAL, derived classes can override it
        /// </summary>
        /// <param name="Job"></param>
        protected virtual void DoOnResume(ManagableThreadJob Job)
        {
        }
        /// <summary>
        /// INTERNAL, derived classes can override it
        /// </summary>
        /// <param name="Job"></param>
        protected virtual void DoOnPause(ManagableThreadJob Job)
        {
        }
        /// <summary>
        /// INTERNAL, derived classes can override it
        /// </summary>
        /// <param name="Job"></param>
        /// <param name="Exception"></param>
        protected virtual void DoOnJobException(ManagableThreadJob Job, Exception Exception)
        {
        }

        /// <summary>
        /// gets and sets job priority
        /// </summary>
        public ThreadPriority Priority
        {
            get { return __TargetThread.Priority; }
            set { __TargetThread.Priority = value; }
        }

        #endregion event dispatchers
        /// <summary>
        /// starts job with given context, friendly to derived classes
        /// </summary>
        /// <param name="Context"></param>
        protected void Start(object Context)
        {
            if (__State != ManageableThreadJobState.NotStarted)
                throw new InvalidOperationException("Invalid usage of " + GetType().Name + " Start called, but state is " + __State);
            __TargetThread.Name = GetType().Name;
            __TargetThread.Start(Context);
            // Start waits up to 2 seconds for the thread to mark itself Running, so Pause or Stop
            // right after Start sees the new state; it returns after the timeout even if the
            // thread has not started.
            startedEvent.WaitOne(2000, false);

        }
        /// <summary>
        /// pauses executing job, if job has ManageableJobPausableAttribute attribute
        /// </summary>
        public void Pause()
        {
            if (GetType().GetCustomAttributes(typeof(ManageableJobPausableAttribute), true).Length == 0)
                throw new InvalidOperationException("Job class " + GetType().Name + " is not pausable");
            if (__State != ManageableThreadJobState.Running)
                throw new InvalidOperationException("Invalid usage of " + GetType().Name + " Pause called, but state is " + __State);
            // Pause takes the single pause slot, so a job inside EnterPausableSection blocks there
            // until Resume releases it; this call itself waits while the job holds the slot.
            __PauseSemaphore.WaitOne();
            __State = ManageableThreadJobState.Paused;
            __OnPauseClient(this);
        }
        /// <summary>
        /// resumes paused job, if job has ManageableJobPausableAttribute attribute
        /// </summary>
        public void Resume()
        {
            if (__State != ManageableThreadJobState.Paused)
                throw new InvalidOperationException("Invalid usage of " + GetType().Name + " Resume called, but state is " + __State);
            // Resume releases the slot taken by Pause; calling it without a matching Pause would
            // exceed the semaphore maximum of 1.
            __PauseSemaphore.Release();
            __State = ManageableThreadJobState.Running;
            __OnResumeClient(this);
        }
        /// <summary>
        /// stops running job, if job has ManageableJobStopableAttribute attribute
        /// </summary>
        public virtual void Stop()
        {
            if (GetType().GetCustomAttributes(typeof(ManageableJobStopableAttribute), true).Length == 0)
                throw new InvalidOperationException("Job class " + GetType().Name + " is not stopable");
            if (__State == ManageableThreadJobState.Finished)
                return;
            if (__State != ManageableThreadJobState.Running && __State != ManageableThreadJobState.Paused)
                throw new InvalidOperationException("Invalid usage of " + GetType().Name + " Stop called, but state is " + __State);
            // The stop flag is set before resuming so a paused job sees IsStopping as soon as it
            // continues.
            __StopEvent.Set();
            __CompleteonStatus = JobCompleteonStatus.Stopped;
            // A paused job must be resumed or it would stay blocked and never reach the stop
            // check.
            if (__State == ManageableThreadJobState.Paused)
                Resume();
            __OnStopQueryClient(this);
        }
        /// <summary>
        /// blockes caller thread until job is finished
        /// </summary>
        public void WaitCompletion()
        {
            __FinishEvent.WaitOne();
        }
        /// <summary>
        /// blockes caller thread until job is finished for TimeoutMs miliseconds or job is finished
        /// </summary>
        /// <param name="TimeoutMs">timeout in miliseconds</param>
        /// <param name="ExitContext">true to exit the synchronization context before the wait</param>
        /// <returns>true if job is finished, false if broken on timeout</returns>        
        public bool WaitCompletion(int TimeoutMs, bool ExitContext)
        {
            return __FinishEvent.WaitOne(TimeoutMs, ExitContext);
        }

        /// <summary>
        /// internal, friendly to derived classes, can be called in long enough
        /// pausable section
        /// </summary>
        public void EnterPausableSection()
        {
            // Each Enter must be paired with Leave on the job thread; while the slot is held,
            // Pause waits.
            __PauseSemaphore.WaitOne();
        }
        /// <summary>
        /// internal, friendly to derived classes, can be called to
        /// leave long enough pausable section
        /// </summary>
        public void LeavePausableSection()
        {
            __PauseSemaphore.Release();
        }

        /// <summary>
        /// internal, friendly to derived classes checks if job is stopping
        /// </summary>
        protected bool IsStopping
        {
            // Zero timeout polls the manual-reset event without blocking; once set it stays set.
            get { return __StopEvent.WaitOne(0, false); }
        }

        /// <summary>
        /// eats any exceptions from the job
        /// </summary>
        public bool SuppressJobException
        {
            get { return __SuppressJobException; }
            set { __SuppressJobException = value; }
        }

        /// <summary>
        /// internal, friendly to derived classes,syncronizes passed delegate with UI
        /// required by UI patterns with control.Invoke  
        /// it may call Invoke - syncronous calls or execute delegate directly
        /// depending on how job was started
        /// </summary>
        protected object SyncronizedCall(Delegate D, params object[] args)
        {
            if (D == null)
                return null;
            // The targets are read under the semaphore and called after it is released, so the UI
            // thread can set a new target while a call waits for it.
            __SyncControlSemaphore.WaitOne();
            System.Windows.Forms.Control TargetControl = __SyncronizationControl;
            System.Windows.Threading.Dispatcher TargetDispatcher = __WPFSyncronizationDispatcher;
            __SyncControlSemaphore.Release();
            try
            {
                if (TargetControl != null)
                {
                    // A control being disposed cannot marshal calls, so the delegate runs on the
                    // calling thread instead.
                    if (!TargetControl.Disposing && !TargetControl.IsDisposed)
                        return TargetControl.Invoke(D, args);
                    else
                        return D.DynamicInvoke(args);
                }
                else if (TargetDispatcher != null)
                {
                    // Dispatcher.Invoke takes the first argument separately from the rest, so args
                    // are split: (job, ex) becomes job plus an array holding ex.
                    if (args.Length > 0)
                    {
                        object[] rest_args = new object[args.Length - 1];
                        object first_arg = args[0];
                        Array.Copy(args, 1, rest_args, 0, args.Length - 1);
                        return TargetDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, D, first_arg, rest_args);
                    }
                    else
                        return TargetDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, D);
                }
                else
                    return D.DynamicInvoke(args);
            }
            catch (Exception E)
            {
                // Handler failures are reported through the static event, or rethrown when no
                // handler is attached.
                DoOnUnhandledException(this, E);
                return null;
            }
        }

        /// <summary>
        /// internal, calls unhandled exception event handler 
        /// </summary>
        /// <param name="mObj"></param>
        /// <param name="e"></param>
        public static void DoOnUnhandledException(ManagableThreadJob mObj, Exception e)
        {
            Console.WriteLine(e);
            if (OnUnhandledException != null)
                OnUnhandledException(mObj, e);
            else
                throw e;
        }
        /// <summary>
        /// internal - thread proc for job
        /// </summary>
        /// <param name="Context"></param>
        private void __ThreadProc(object Context)
        {
            // Running is set before signalling startedEvent so Start returns with the state
            // already updated.
            __State = ManageableThreadJobState.Running;
            startedEvent.Set();            
            SyncronizedCall(__OnStartClient, this);
            
            try 
            {
                JobProc(Context);
            }
            catch (Exception E)
            {
                // UnhandledException is recorded before the finally block, which only sets Normal
                // when nothing else was recorded.
                __CompleteonStatus = JobCompleteonStatus.UnhandledException;
                SyncronizedCall(__OnJobExceptionClient, this, E);
                DoUnhandledException(E);
            }
            finally
            {
                if (__CompleteonStatus == JobCompleteonStatus.Incomplete)
                    __CompleteonStatus = JobCompleteonStatus.Normal;
                // Finished is set before the finish handler and event, so WaitCompletion returns
                // with the state already updated.
                __State = ManageableThreadJobState.Finished;
                try
                {
                    SyncronizedCall(__OnFinishClient, this);
                    // The finish event is set even when the finish handler fails, so waiters in
                    // WaitCompletion are always released.
                    __FinishEvent.Set();
                }
                catch (Exception E2)
                {
                    __FinishEvent.Set();                    
                    DoUnhandledException(E2);
                    throw E2;
                }
            }
        }

        /// <summary>
        /// internal unhandled exception call
        /// </summary>
        /// <param name="E"></param>
        private void DoUnhandledException(Exception E)
        {
            // When suppression is on the exception is dropped; otherwise with no static handler it
            // is rethrown on the job thread.
            if (!SuppressJobException)
            {
                if (OnUnhandledException != null)
                    OnUnhandledException(this, E);
                else
                    throw E;
            }
        }
        /// <summary>
        /// returns how job has been completed
        /// </summary>
        public JobCompleteonStatus CompleteonStatus
        {
            get { return __CompleteonStatus; }
        }

        /// <summary>
        /// sets apartment type for target thread that running within the job
        /// the function must be called only before the job is started
        /// </summary>
        /// <param name="state"></param>
        public void SetAppartmentState(ApartmentState state)
        {
            // The apartment state can only be set before the thread starts, so call this before
            // Start.
            __TargetThread.SetApartmentState(state);
        }
    }
}
