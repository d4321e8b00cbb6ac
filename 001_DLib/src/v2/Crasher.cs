/*
 * When a setting enables it, a lazily created singleton arms a timer with a random delay and, when
 * it fires, suspends a registered thread, logs its stack trace, aborts it and stops a Windows
 * service through ServiceController. Callers register threads by adding name/thread pairs to
 * ThreadsToAbort and may record per-name millisecond limits in ThreadDurations. If no thread is
 * registered when the first timer fires, the crash is deferred: the next change to ThreadsToAbort
 * arms a second timer, and that path targets the first Running thread under the same lock that
 * guards Instance. shouldCrash links the timer firing to that deferred path.
 */
using DLib.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using ThreadState = System.Threading.ThreadState;

namespace DLib.v2
{
    public sealed class Crasher
    {
        /// <summary>
        /// Volatile so the unlocked first check in Instance sees a fully constructed object
        /// published by another thread.
        /// </summary>
        private static volatile Crasher instance;
        private readonly string serviceName = "GFIDLibSrv";
        /// <summary>
        /// Set by the first timer and cleared by the first qualifying collection change, so a
        /// firing arms at most one deferred timer.
        /// </summary>
        private bool shouldCrash;

        private Crasher()
        {
            ThreadsToAbort = new ObservableCollection<KeyValuePair<String, Thread>>();
            ThreadDurations = new Dictionary<string, long>();
            shouldCrash = false;
            // The collections exist even when disabled, so callers can register threads either
            // way; with no timer armed, no crash path ever starts.
            if (!Properties.Settings.Default.Crasher_Enabled)
                return;

            var r = new Random();
            // Next's upper bound is exclusive, giving 1 to 119999 ms; the log divides by 1000 as
            // integers, so 45678 ms is logged as 45 seconds.
            int duration = r.Next(1, 120000);
            var timer = new Timer(duration);
            LANDETROLog.LogInfo("CRASHER ------Duration until crashing established at {0} seconds", (duration / 1000));
            timer.Elapsed -= crashTimer_Elapsed;
            timer.Elapsed += crashTimer_Elapsed;
            timer.Enabled = true;
        }

        public static Crasher Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new Crasher();
                    }
                }

                return instance;
            }
        }

        public ObservableCollection<KeyValuePair<String, Thread>> ThreadsToAbort { get; set; }

        /// <summary>
        /// Runs on a thread-pool thread raised by the timer, not on any registered thread.
        /// </summary>
        private void crashTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            shouldCrash = true;
            Crash();
        }

        private void Crash()
        {
            if (ThreadsToAbort.Count > 0)
            {
                KeyValuePair<String, Thread> threadEntry = ThreadsToAbort[0];
                // A dead first entry ends this attempt without deferring, because nothing
                // subscribes in this branch.
                if (threadEntry.Value.IsAlive)
                {
                    // Capturing another thread's stack with StackTrace(Thread, bool) requires that
                    // thread to be suspended in .NET Framework.
                    ThreadsToAbort[0].Value.Suspend();

                    var stackTrace = new StackTrace(ThreadsToAbort[0].Value, true);
                    LANDETROLog.LogInfo(stackTrace.ToString());
                    LANDETROLog.LogInfo("CRASHER ------ CRASHING POINT =>>>> " + stackTrace);
                    try
                    {
                        LANDETROLog.LogInfo("CRASHER---- Aborting thread");
                        // Aborting a suspended thread throws ThreadStateException to the caller
                        // and marks the abort as requested; the catch resumes the thread so the
                        // abort takes effect, then still stops the service.
                        ThreadsToAbort[0].Value.Abort();
                        LANDETROLog.LogInfo("CRASHER---- Killing service");
                        var sc = new ServiceController(serviceName);
                        sc.Stop();
                    }
                    catch(System.Threading.ThreadStateException)
                    {
                        ThreadsToAbort[0].Value.Resume();

                        var sc = new ServiceController(serviceName);
                        LANDETROLog.LogInfo("CRASHER---- Killing service");
                        
                        sc.Stop();
                    }
                }
            }
            else
            {
                // Deferred path: the handler unsubscribes itself on the first change, so only one
                // change is ever observed.
                ThreadsToAbort.CollectionChanged += ThreadsToAbort_CollectionChanged;
            }
        }

        private void ThreadsToAbort_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // If the change is not qualifying, for example a removal leaving the list empty,
            // nothing resubscribes and the deferred crash is dropped.
            ThreadsToAbort.CollectionChanged -= ThreadsToAbort_CollectionChanged;
            if (shouldCrash && ThreadsToAbort.Count > 0)
            {
                shouldCrash = false;
                long duration = 0;
                // The limit is read for the key at index 0, which may not be the thread finally
                // chosen below; a missing key leaves duration 0.
                if (ThreadDurations.ContainsKey(ThreadsToAbort[0].Key))
                {
                    duration = (ThreadDurations[ThreadsToAbort[0].Key]);
                }
                var r = new Random();
                // Random.Next's upper bound is exclusive, so the delay is at least 1 ms and below
                // the duration recorded for the first registered key; without one it is 1 ms.
                int durationToCrash = duration > 1 ? r.Next(1, (int)duration) : 1;
                var timer = new Timer(durationToCrash);
                LANDETROLog.LogInfo("CRASHER - ThreadsToAbort_CollectionChanged ------Duration until crashing established at {0} milliseconds", (durationToCrash));
                timer.Elapsed += (senderTimer, eTimer) =>
                {
                    // Stopping the timer inside its own handler keeps this delay to a single
                    // firing.
                    var t = (Timer) senderTimer;
                    t.Stop();
                    lock (syncRoot)
                    {
                        // Picks the first entry whose thread is Running, not index 0; when none
                        // matches, FirstOrDefault yields a pair with a null Value, which the check
                        // below skips.
                        KeyValuePair<String, Thread> threadEntry =
                                ThreadsToAbort.Where(p => {
                                    return p.Value.ThreadState == ThreadState.Running;
                                }).FirstOrDefault();
                            if (ThreadsToAbort.Count > 0 && !threadEntry.Equals(null) && threadEntry.Value != null)
                            {
                                threadEntry.Value.Suspend();
                                LANDETROLog.LogInfo("CRASHER - ThreadsToAbort_CollectionChanged ------ Thread SUSPENDED");

                                var stackTrace = new StackTrace(threadEntry.Value, true);
                                LANDETROLog.LogInfo("CRASHER ------ CRASHING POINT =>>>>" + stackTrace);
                                try
                                {
                                    LANDETROLog.LogInfo("CRASHER---- Aborting thread");
                                    threadEntry.Value.Abort();
                                    LANDETROLog.LogInfo("CRASHER---- Killing service");
                                    var sc = new ServiceController(serviceName);
                                    sc.Stop();
                                }
                                catch (System.Threading.ThreadStateException)
                                {
                                    // Resuming lets the pending abort from the failed Abort call
                                    // proceed before the service is stopped.
                                    threadEntry.Value.Resume();
                                    LANDETROLog.LogInfo("CRASHER---- Aborting thread");
                                    LANDETROLog.LogInfo("CRASHER---- Killing service");

                                    var sc = new ServiceController(serviceName);
                                    sc.Stop();
                                }
                            }
                        }
                };
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Maps a registered thread name to an upper bound, in milliseconds, for the deferred crash
        /// delay.
        /// </summary>
        public Dictionary<String, long> ThreadDurations { get; set; }

        /// <summary>
        /// Shared by the singleton creation and the deferred crash handler.
        /// </summary>
        private static readonly object syncRoot = new object();
    }
}
