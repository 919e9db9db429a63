/*
 * Runs a fixed-rate control loop on the thread that calls Enter. Each pass calls the current
 * controller's Update with the message bus and the shared state, then spins until the configured
 * duration has passed. Settings and queued interrupts sit in an ExecutionState under
 * m_ExecutionStateMutex. Each setter that changes a value, and BreakFor, sets a dirty flag that
 * makes the inner loop break, so the next pass drains the queue and reads the new settings.
 * Monitor, a blocking loop of its own, turns the per-pass counter into a once-per-second count for
 * actualFrequency, while Diff reports progress through a separate total.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI
{
    internal partial class ControlLoop<TMessageBus, TState> : IControlLoop<TMessageBus>, ILoop
        where TMessageBus : class, IMessageBus
        where TState : struct
    {
        public delegate void OperationInterrupt(CancellationToken cancellationToken, ref TState state);
        public delegate void QueryInterrupt(CancellationToken cancellationToken, TMessageBus messageBus, ref TState state);

        /// <summary>
        /// One-second window that Monitor waits between samples and that actualFrequency divides
        /// by.
        /// </summary>
        public TimeSpan countInterval
        {
            get
            {
                return TimeSpan.FromSeconds(1);
            }
        }

        public TimeSpan defaultDuration { get; }

        public TimeSpan minDuration { get; }

        public TimeSpan maxDuration { get; }

        protected ExecutionState executionState
        {
            get
            {
                lock (m_ExecutionStateMutex)
                {
                    return m_ExecutionState;
                }
            }
        }

        public TimeSpan duration
        {
            get
            {
                lock (m_ExecutionStateMutex)
                {
                    return m_ExecutionState.duration;
                }
            }
            set
            {
                // Clamps into range: each bound is 1 / rate, so maxDuration is the shortest period
                // and minDuration the longest. With rates 100, 10 and 1000 Hz the bounds are 1 ms
                // and 100 ms, so 500 ms becomes max(500, 1) = 500, then min(500, 100) = 100 ms.
                value = TimeSpan.FromTicks(Math.Min(Math.Max(value.Ticks, maxDuration.Ticks), minDuration.Ticks));
                lock (m_ExecutionStateMutex)
                {
                    if (value != m_ExecutionState.duration)
                    {
                        m_ExecutionState.duration = value;
                        m_ExecutionStateDirty = true;
                    }
                }
            }
        }

        public double targetFrequency
        {
            get
            {
                return 1 / duration.TotalSeconds;
            }
            set
            {
                // Converts hertz to a period in ticks and goes through the duration setter for
                // clamping; 50 gives 1 / 50 * 10,000,000 = 200,000 ticks, or 20 ms.
                duration = TimeSpan.FromTicks((long)(1 / value * TimeSpan.TicksPerSecond));
            }
        }

        public IController<TMessageBus, TState> controller
        {
            get
            {
                return executionState.controller;
            }
            set
            {
                lock (m_ExecutionStateMutex)
                {
                    if (value != m_ExecutionState.controller)
                    {
                        m_ExecutionState.controller = value;
                        m_ExecutionStateDirty = true;
                    }
                }
            }
        }

        public bool paused
        {
            get
            {
                return executionState.paused;
            }
            set
            {
                lock (m_ExecutionStateMutex)
                {
                    if (value != m_ExecutionState.paused)
                    {
                        m_ExecutionState.paused = value;
                        m_ExecutionStateDirty = true;
                    }
                }
            }
        }

        /// <summary>
        /// Passes counted in the last full window, as published by Monitor; zero before the first
        /// window ends.
        /// </summary>
        internal int count
        {
            get
            {
                lock (m_CountMutex)
                {
                    return m_Count;
                }
            }
            private set
            {
                lock (m_CountMutex)
                {
                    m_Count = value;
                }
            }
        }
            
        public double actualFrequency
        {
            get
            {
                lock (m_CountMutex)
                {
                    // With the one-second window, 250 passes in the last window read as 250.0.
                    return count / countInterval.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Throws unless minRate &lt;= defaultRate &lt;= maxRate. The loop starts at
        /// defaultDuration, unpaused, with no controller and an empty interrupt queue.
        /// </summary>
        public ControlLoop(double defaultRate, double minRate, double maxRate, Action<TMessageBus> resume = null)
        {
            if (defaultRate < minRate || defaultRate > maxRate || maxRate < minRate)
            {
                throw new ArgumentException("Loop rates did not conform to the inequality: maxDuration >= defaultDuration >= minDuration");
            }

            defaultDuration = TimeSpan.FromSeconds(1 / defaultRate);
            minDuration = TimeSpan.FromSeconds(1 / minRate);
            maxDuration = TimeSpan.FromSeconds(1 / maxRate);

            m_ExecutionStateMutex = new object();
            m_CountMutex = new object();
            stateMutex = new object();
            m_ExecutionState.interruptQueue = new Queue<Delegate>();
            m_ExecutionState.duration = defaultDuration;
            m_Resume = resume;
        }

        /// <summary>
        /// When the pass total differs from the caller's last seen value, stores the new total and
        /// returns true. Starting from 0, the first call after any pass returns true.
        /// </summary>
        public bool Diff(ref long loops)
        {
            var currentLoops = Interlocked.Read(ref m_Loops);
            if (loops != currentLoops)
            {
                loops = currentLoops;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A running loop breaks after its current pass and runs the queue at the top of the next
        /// one. A paused loop runs the queue at its next 10 ms poll.
        /// </summary>
        public void BreakFor(QueryInterrupt interrupt)
        {
            lock (m_ExecutionStateMutex)
            {
                m_ExecutionState.interruptQueue.Enqueue(interrupt);
                m_ExecutionStateDirty = true;
            }
        }

        public void Enter(CancellationToken cancellationToken, TMessageBus messageBus)
        {
            // Drains the queue in order, running each interrupt under stateMutex while still
            // holding the execution-state lock, then clears the dirty flag and returns a copy of
            // the settings. An interrupt that throws leaves this method, and Enter, with the flag
            // still set and any later interrupts still queued.
            ExecutionState GetExecutionState()
            {
                lock (m_ExecutionStateMutex)
                {
                    while (m_ExecutionState.interruptQueue.Count > 0)
                    {
                        var interrupt = m_ExecutionState.interruptQueue.Dequeue();
                        if (interrupt is QueryInterrupt queryInterrupt)
                        {
                            lock (stateMutex)
                            {
                                queryInterrupt(cancellationToken, messageBus, ref state);
                            }
                        }
                        else if (interrupt is OperationInterrupt operationInterrupt)
                        {
                            lock (stateMutex)
                            {
                                operationInterrupt(cancellationToken, ref state);
                            }
                        }
                    }

                    m_ExecutionStateDirty = false;
                    return m_ExecutionState;
                }
            }
            
            var stopwatch = new Stopwatch();

            while (true)
            {
                var localExecutionState = GetExecutionState();
                if (localExecutionState.paused)
                {
                    // Polls every 10 ms while paused, which also keeps draining interrupts so
                    // queries still finish during a pause. Cancellation throws, as it does when
                    // running.
                    while (localExecutionState.paused)
                    {
                        cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(10));
                        cancellationToken.ThrowIfCancellationRequested();
                        localExecutionState = GetExecutionState();
                    }
                    m_Resume?.Invoke(messageBus);
                }
                stopwatch.Start();
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Checked once per pass, so a change waits for the current pass and its spin
                    // to finish before the outer loop picks it up.
                    if (m_ExecutionStateDirty)
                    {
                        break;
                    }
                    lock (stateMutex)
                    {
                        // Takes stateMutex around state, as interrupts do. messageBus is passed by
                        // ref, so if the controller assigns it, later passes and any interrupts
                        // drained in this call of Enter use the new bus.
                        controller.Update(ref messageBus, ref state);
                    }
                    // m_Counter feeds Monitor and is reset there; m_Loops only grows and feeds
                    // Diff.
                    Interlocked.Increment(ref m_Counter);
                    Interlocked.Increment(ref m_Loops);
                    // Busy-waits without yielding, reading duration under its lock on each spin;
                    // if Update took longer than the period, there is no wait.
                    while (stopwatch.Elapsed < duration) { }
                    stopwatch.Restart();
                }
            }
        }

        /// <summary>
        /// Blocks until cancellation throws. Every countInterval it swaps the pass counter for zero
        /// and publishes the old value as m_Count.
        /// </summary>
        public void Monitor(CancellationToken cancellationToken)
        {
            lock (m_CountMutex)
            {
                Interlocked.Exchange(ref m_Counter, 0);
                m_Count = 0;
            }
            var countInterval = this.countInterval;
            while (true)
            {
                cancellationToken.WaitHandle.WaitOne(countInterval);
                cancellationToken.ThrowIfCancellationRequested();
                lock (m_CountMutex)
                {
                    m_Count = Interlocked.Exchange(ref m_Counter, 0);
                }
            }
        }
    }
}
