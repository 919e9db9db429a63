/*
 * Keeps one process-wide handler list for debug stream initialization. onInitialize adds and
 * removes handlers under a lock. RaiseOnInitialize passes the new IDebugStream to them under that
 * same lock.
 */
using System;

namespace Valvalix.IO.Ports.Internal
{
    public static class DebugStream
    {
        /// <summary>
        /// Callback invoked when debug stream server is initialized.
        /// </summary>
        public static event Action<IDebugStream> onInitialize
        {
            add
            {
                lock (s_OnInitializeMutex)
                {
                    DebugStream.s_OnInitialize += value;
                }
            }
            remove
            {
                lock (s_OnInitializeMutex)
                {
                    DebugStream.s_OnInitialize -= value;
                }
            }
        }

        internal static void RaiseOnInitialize(IDebugStream stream)
        {
            // Handlers run while the lock is held, so another thread subscribing or unsubscribing
            // waits until raising finishes.
            lock (s_OnInitializeMutex)
            {
                s_OnInitialize?.Invoke(stream);
            }
        }

        private static event Action<IDebugStream> s_OnInitialize;
        private static object s_OnInitializeMutex = new object();
    }
}
