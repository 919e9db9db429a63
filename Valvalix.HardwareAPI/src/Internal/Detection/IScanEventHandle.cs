/*
 * Subscription contract for per-endpoint scan events, with callbacks that take a timestamp or omit
 * it; the sync type defaults to Latest.
 */
using System;

namespace Valvalix.HardwareAPI.Internal.Detection
{
	public interface IScanEventHandle<T>
	{
		void Subscribe(Action<IEndpoint, DateTime, T> callback, SyncType syncType = SyncType.Latest);
		void Unsubscribe(Action<IEndpoint, DateTime, T> callback);
		void Subscribe(Action<IEndpoint, T> callback, SyncType syncType = SyncType.Latest);
		void Unsubscribe(Action<IEndpoint, T> callback);
	}
}
