/*
 * Groups the loop settings that change under one lock. It is returned by value, so a copy keeps
 * its own fields but shares the interrupt queue object.
 */
using System;
using System.Collections.Generic;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI
{
    internal partial class ControlLoop<TMessageBus, TState>
    {
        protected struct ExecutionState
        {
            public IController<TMessageBus, TState> controller;
            public TimeSpan duration;
            public bool paused;
            public Queue<Delegate> interruptQueue;
        }
    }
}
