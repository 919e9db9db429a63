/*
 * Base for scopes that publish three poll events, one for any poll, one for cache polls and one
 * for endpoint polls. Adding, removing and raising handlers all lock the same per-instance object.
 * A scope created with a parent forwards each event to the parent's matching raise method, so an
 * event raised in a child also fires in every ancestor, taking each scope's lock in turn from
 * child to parent.
 */
using System;
using System.Threading;
using Valvalix.HardwareAPI.Protocol.V3;
using Valvalix.HardwareAPI.Runtime;

namespace Valvalix.HardwareAPI.Internal
{
  public abstract class EndpointEventScope : TaskHost
  {
    object m_Mutex;

    event Action<DeviceQueryEvent> m_OnPoll;
    event Action<DeviceQueryEvent> m_OnPollCache;
    event Action<DeviceQueryEvent> m_OnPollEndpoint;

    public event Action<DeviceQueryEvent> onPoll
    {
      add
      {
        // Waits while a raise on this scope is running, because raising holds the same lock.
        lock (m_Mutex)
        {
          m_OnPoll += value;
        }
      }
      remove
      {
        lock (m_Mutex)
        {
          m_OnPoll -= value;
        }
      }
    }

    public event Action<DeviceQueryEvent> onPollCache
    {
      add
      {
        lock (m_Mutex)
        {
          m_OnPollCache += value;
        }
      }
      remove
      {
        lock (m_Mutex)
        {
          m_OnPollCache -= value;
        }
      }
    }

    public event Action<DeviceQueryEvent> onPollEndpoint
    {
      add
      {
        lock (m_Mutex)
        {
          m_OnPollEndpoint += value;
        }
      }
      remove
      {
        lock (m_Mutex)
        {
          m_OnPollEndpoint -= value;
        }
      }
    }

    /// <summary>
    /// Null for a root scope, and then nothing is forwarded.
    /// </summary>
    protected internal EndpointEventScope parentScope { get; }
    
    public EndpointEventScope(params CancellationToken[] cancellationTokens)
      : base(cancellationTokens)
    {
      m_Mutex = new object();
    }

    public EndpointEventScope(EndpointEventScope parentScope, params CancellationToken[] cancellationTokens)
      : this(cancellationTokens)
    {
      this.parentScope = parentScope;

      if (parentScope != null)
      {
        // Subscribes to the field directly, so no lock is taken while the new instance is not yet
        // shared.
        m_OnPoll += parentScope.RaiseOnPoll;
        m_OnPollCache += parentScope.RaiseOnPollCache;
        m_OnPollEndpoint += parentScope.RaiseOnPollEndpoint;
      }
    }

    protected void RaiseOnPoll(DeviceQueryEvent result)
    {
      lock (m_Mutex)
      {
        // Handlers run while the lock is held, so raises on one scope never overlap and a
        // forwarded event also holds the parent's lock.
        m_OnPoll?.Invoke(result);
      }
    }

    protected void RaiseOnPollCache(DeviceQueryEvent result)
    {
      lock (m_Mutex)
      {
        m_OnPollCache?.Invoke(result);
      }
    }

    protected void RaiseOnPollEndpoint(DeviceQueryEvent result)
    {
      lock (m_Mutex)
      {
        m_OnPollEndpoint?.Invoke(result);
      }
    }
  }
}
