/*
 * Runs work items on a fixed pool of highest-priority background threads, each parked on its own
 * wait event until it is handed a callback and context. A caller submits work either to a chosen
 * thread index or to the first thread whose workLoad is null, blocking on the shared done event
 * while every thread is busy. Each thread runs its callback, clears workLoad and signals the
 * shared done event, which both allocateThread and waitAll wait on. A non-null workLoad is the
 * only busy marker, so busy counts are read straight from the threads. The finalizer asks every
 * thread to stop by setting terminate and waking it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Threading;

namespace RennoVex
{
    public class WorkerThreadManager
    {
        /// <summary>
        /// The thread starts at construction and sleeps until waitEvent is set, so workLoad and
        /// context must be filled in before that signal.
        /// </summary>
        public class WorkerThread
        {
            public Thread thread;
            private AutoResetEvent doneEvent;
            /// <summary>
            /// Non-null from submit until the thread finishes the work, so it doubles as the busy
            /// flag the manager counts.
            /// </summary>
            public volatile WaitCallback workLoad;
            public volatile object context;
            public volatile bool terminate;
            public volatile bool terminated;
            public Exception error;
            public AutoResetEvent waitEvent = new AutoResetEvent(false);
            public WorkerThread(AutoResetEvent doneEvent)
            {
                workLoad = null;
                this.doneEvent = doneEvent;
                thread = new Thread(threadProc);
                thread.Priority = System.Threading.ThreadPriority.Highest;
                thread.Start();
            }
            // The call sits in its own frame, so the idle thread keeps no reference to the last work
            // (and to the object it belongs to).
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            void run()
            {
                workLoad(context);
            }
            public void threadProc()
            {
                // Runs on the worker thread itself, once, before it waits for any work.
                UnityOde.allocateODEDataForThread();
                while (!terminate)
                {
                    waitEvent.WaitOne();
                    if (workLoad != null)
                    {
                        try
                        {
                            run();
                        }
                        catch (Exception e)
                        {
                            // A throwing work item is logged, and the thread stays in the pool
                            // for the next work.
                            error = e; Debug.LogError(e);
                        }
                    }
                    // Cleared before doneEvent is set, so a waiter woken by that signal already
                    // finds this thread free.
                    workLoad = null;
                    doneEvent.Set();
                }
                terminated = true;
            }


        };
        List<WorkerThread> threads = new List<WorkerThread>();

        /// <summary>
        /// Shared by all threads; an AutoResetEvent wakes one waiter per Set and stays signaled if
        /// nobody is waiting.
        /// </summary>
        AutoResetEvent doneEvent = new AutoResetEvent(false);
        public WorkerThreadManager(int nThreads)
        {
            for (int i = 0; i < nThreads; ++i)
            {
                threads.Add(new WorkerThread(doneEvent));
            }
        }
        public int nThreadsBusy()
        {
            int n = 0;
            foreach (WorkerThread t in threads)
            {
                if (t.workLoad != null)
                    n++;
            }
            return n;
        }
        public int nThreadsExited()
        {
            int n = 0;
            foreach (WorkerThread t in threads)
            {
                if (t.terminated)
                    n++;
            }
            return n;
        }
        public bool isThreadsAvailable()
        {
            return nThreadsBusy() != threads.Count;
        }
        public int allocateThread()
        {
            #region idle
            // Rechecked in a loop because a signal may be stale from an earlier finish and not
            // mean a thread is free now.
            while (nThreadsBusy() == threads.Count)
            {//wait until one thread finishes
                this.doneEvent.WaitOne();
            }
            //allocate thread
            for (int thi = 0; thi < threads.Count; ++thi)
            {
                if (threads[thi].workLoad == null)
                {
                    return thi;
                }
            }
            throw new Exception("WorkerThreadManager.allocateThread() failed. Something seriously wrong.");
            #endregion
        }
        public void submit(WaitCallback workLoad, object context, int threadIdx = -1)
        {
            // A negative index lets the manager pick a free thread, blocking until one exists.
            if (threadIdx < 0)
            {
                threadIdx = allocateThread();
            }
            // Both fields are set before the wake-up below, so the woken thread never runs with a
            // missing callback or an old context.
            threads[threadIdx].workLoad = workLoad;
            threads[threadIdx].context = context;
            threads[threadIdx].waitEvent.Set();//signal the thread to start work
        }
        public bool isWorking()
        {
            return nThreadsBusy() > 0;
        }
        public void checkErrors()
        {
        }
        public void waitAll()
        {
            while (nThreadsBusy() > 0)
            {
                // Each wait is bounded; on timeout the loop stops even though threads may still be
                // busy.
                if (!this.doneEvent.WaitOne(20000))
                {//just in case: timeout after 20000 ms
                    UnityEngine.Debug.Log("Waiting for threads timeout. Aborting..");
                    break;
                }
            }
            checkErrors();
        }
        ~WorkerThreadManager()
        {
            for (int thi = 0; thi < threads.Count; ++thi)
            {
                threads[thi].workLoad = null;
                // A thread leaves its loop only after waking, so each is signaled; with workLoad
                // null it skips work, sets doneEvent, then marks terminated.
                threads[thi].terminate = true;
                threads[thi].waitEvent.Set();
            }
        }
    };

}
