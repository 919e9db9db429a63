/*
 * Shared fields for ControlLoop. Settings and the dirty flag are written under
 * m_ExecutionStateMutex, the published count under m_CountMutex, and state under stateMutex. Both
 * counters go through Interlocked.
 */
using System;

namespace Valvalix.HardwareAPI
{
    internal partial class ControlLoop<TMessageBus, TState>
    {
        private object m_ExecutionStateMutex;
        private ExecutionState m_ExecutionState;
        private bool m_ExecutionStateDirty;
        private int m_Counter;
        private object m_CountMutex;
        private int m_Count;
        internal readonly object stateMutex;
        internal TState state;
        private long m_Loops;
        private Action<TMessageBus> m_Resume;
    }
}
