/*
 * Runs a background thread that repeatedly calls the client's Poll and reports each result through
 * events: ThreadUpdate on Ok, and ThreadPollError with any other non-null code. Only unsuccessful
 * polls are followed by a wait of pollDelayNs, so successful polls run back to back. Pause and
 * Unpause gate the loop through one static event shared by every instance, and Stop ends the loop
 * at its next check.
 */
using System;
using System.Threading;

namespace Valvalix.Inverse
{

    public class ClientPoller
    {
        public const ulong DEFAULT_POLL_DELAY_NS = 100000;

        private readonly Client _client;
        private readonly Thread _thread;
        private volatile bool _stop;

        public ulong pollDelayNs;

        /// <summary>
        /// Both events start with a no-op handler, so Run can invoke them without a null check;
        /// handlers run on the polling thread.
        /// </summary>
        public event Action ThreadUpdate = () => { };
        public event Action<Ret> ThreadPollError = (Ret _) => { };

        private static readonly ManualResetEventSlim s_unpaused = new ManualResetEventSlim(true);

        public ClientPoller(Client client_in, ulong pollDelayNs_in = DEFAULT_POLL_DELAY_NS)
        {
            _client = client_in;
            pollDelayNs = pollDelayNs_in;
            _thread = new Thread(() => { Run(); }) { IsBackground = true };
            _thread.Start();
        }

        ~ClientPoller()
        {
            Stop();
            _thread?.Join();
        }

        public void Unpause()
        {
            s_unpaused.Set();
        }

        public void Pause()
        {
            s_unpaused.Reset();
        }

        public void Stop()
        {
            _stop = true;
        }

        private void Run()
        {
            while (!_stop)
            {
                s_unpaused.Wait();
                var retPoll = _client?.Poll();
                if (retPoll == Ret.Ok)
                {
                    ThreadUpdate();
                }
                else
                {
                    // A null result means there is no client or no message. The error event is
                    // skipped, but the delay still applies, so the loop does not spin.
                    if (retPoll != null)
                    {
                        ThreadPollError((Ret)retPoll);
                    }

                    Runtime.WaitUntil(Runtime.Now() + pollDelayNs);
                }
            }
        }
    }

}
