/*
 * Runs actions as tasks tied to cancellation sources and cancels them all on dispose. Each task
 * started through Run is recorded with the source and token it was given. Tasks that pass no token
 * share the host source, and the others get a fresh linked source. Dispose cancels every recorded
 * source under the task mutex, and after that Run throws ObjectDisposedException. WaitAll and
 * DisposeAndWaitAll block until every recorded task ends; tasks are never removed from the record,
 * so finished ones are included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valvalix.HardwareAPI.Runtime
{
    public abstract class TaskHost : Disposable
    {
        /// <summary>
        /// Host-wide source, unlinked or linked to the constructor's tokens, so cancelling any of
        /// those tokens cancels every task that shares it.
        /// </summary>
        private CancellationTokenSource m_CancellationTokenSource;
        private object m_TaskMutex;
        /// <summary>
        /// Every started task, keyed by the task, with the source Dispose cancels and the token its
        /// action received.
        /// </summary>
        private Dictionary<Task, (CancellationTokenSource source, CancellationToken token)> m_Tasks;

        protected CancellationToken token => m_CancellationTokenSource.Token;
        
        private TaskHost(CancellationTokenSource cancellationTokenSource)
        {
            m_CancellationTokenSource = cancellationTokenSource;
            m_TaskMutex = new object();
            m_Tasks = new Dictionary<Task, (CancellationTokenSource source, CancellationToken token)>();
        }
        
        public TaskHost() : this(new CancellationTokenSource())
        {
            
        }

        public TaskHost(params CancellationToken[] cancellationTokens) : this(CancellationTokenSource.CreateLinkedTokenSource(cancellationTokens))
        {
            
        }
        
        /// <summary>
        /// Throws KeyNotFoundException for a task that was not started by this host's Run.
        /// </summary>
        protected CancellationToken GetCancellationToken(Task task)
        {
            lock (m_TaskMutex)
            {
                return m_Tasks[task].token;
            }
        }
        
        protected CancellationTokenSource GetCancellationTokenSource(Task task)
        {
            lock (m_TaskMutex)
            {
                return m_Tasks[task].source;
            }
        }
        
        /// <summary>
        /// A default token means none was passed, so the host source is reused. Otherwise a new
        /// source is linked only to the given token, so it is cancelled by that token or by
        /// Dispose.
        /// </summary>
        protected CancellationToken ResolveCancellationToken(CancellationToken cancellationToken, out CancellationTokenSource cancellationTokenSource)
        {
            if (cancellationToken == default)
            {
                cancellationTokenSource = m_CancellationTokenSource;
            }
            else
            {
                cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            }
            return cancellationTokenSource.Token;
        }
        
        /// <summary>
        /// Holds disposedMutex so that no task can be added once Dispose has begun. Tasks that use
        /// the default token share the host source, and the others get their own linked source.
        /// A task that runs as long as its host is started with TaskCreationOptions.LongRunning, so
        /// that it holds no pool thread.
        /// </summary>
        protected Task Run(Action<CancellationToken> action, CancellationToken cancellationToken = default, TaskCreationOptions options = TaskCreationOptions.None)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();

                cancellationToken = ResolveCancellationToken(cancellationToken, out var source);

                // The task is created cold and started only after it is registered, so Dispose
                // sees it. Passing the token to the constructor means a task cancelled before it
                // is scheduled never runs its action.
                var task = new Task(() => action.Invoke(cancellationToken), cancellationToken, options);
                lock (m_TaskMutex)
                {
                    m_Tasks.Add(task, (source, cancellationToken));
                    task.Start();
                }
        
                return task;
            }
        }
        
        protected Task<T> Run<T>(Func<CancellationToken, T> func, CancellationToken cancellationToken = default, TaskCreationOptions options = TaskCreationOptions.None)
        {
            lock (disposedMutex)
            {
                ThrowIfDisposed();

                cancellationToken = ResolveCancellationToken(cancellationToken, out var source);

                var task = new Task<T>(() => func.Invoke(cancellationToken), cancellationToken, options);
                lock (m_TaskMutex)
                {
                    m_Tasks.Add(task, (source, cancellationToken));
                    task.Start();
                }
        
                return task;
            }
        }

        protected override void PerformDispose()
        {
            lock (m_TaskMutex)
            {
                // A shared host source is cancelled once for each task that uses it; the repeated
                // Cancel calls have no further effect.
                foreach (var (source, _) in m_Tasks.Values) source.Cancel();
                base.PerformDispose();
            }
        }

        public void WaitAll()
        {
            lock (m_TaskMutex)
            {
                var tasks = m_Tasks.Keys.ToArray();
                // The snapshot is taken and waited on under the task mutex, so Run cannot register
                // a task meanwhile. Task.WaitAll throws AggregateException if any task faulted or
                // was cancelled.
                Task.WaitAll(tasks);
            }
        }
        
        public void DisposeAndWaitAll()
        {
            lock (m_TaskMutex)
            {
                // Dispose comes first so that the tasks waited on have already been asked to stop.
                // Holding the task mutex across both calls keeps Run from registering a task
                // between the cancel and the wait.
                Dispose();
                WaitAll();
            }
        }
    }
}
