/*
 * Once a user id is set, each line is buffered in a concurrent queue and a timer sends the lines
 * one at a time to a Service Bus queue named from that id. With no id, lines go straight to the
 * base DebugLogger. The timer is created by the first buffered line, and an interlocked busy flag
 * keeps its callbacks from overlapping.
 */
using Newtonsoft.Json;
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SafeGuardWebApp.Shared;
using SGAzure;

namespace SafeGuardWebApp
{
    public class RemoteLogging : DebugLogger, ILogger
    {
        /// <summary>
        /// Upper bound on buffered lines; once it is passed, the oldest lines are dropped.
        /// </summary>
        private int INTERNAL_QUEUE_CAPACITY = 300;
        private TimeSpan MESSAGE_EXPIRATION = TimeSpan.FromHours(24);
        /// <summary>
        /// Busy flag for _timer_cb: 1 while a send is in progress, 0 otherwise.
        /// </summary>
        public int _is_busy = 0;
        private string _user_id = string.Empty;
        private ConcurrentQueue<string> _messages = new ConcurrentQueue<string>();
        private Timer _timer;

        public void SetUser(string user_id)
        {
            _user_id = user_id;

            // A non-empty id is replaced by a random six-digit number from 100000 to 999999, so
            // the queue name carries that number. An empty or null id stays as given and turns
            // remote logging off.
            if (!string.IsNullOrEmpty(_user_id))
            {
                var generate = new Random().Next(100000, 1000000);
                _user_id = generate.ToString();
            }
        }

        public string GetLogID()
        {
            return _user_id;
        }

        protected override void WriteLineCallback(string line_output)
        {
            if (!string.IsNullOrEmpty(_user_id))
            {
                if (_timer == null)
                {
                    _timer = new Timer(_timer_cb);
                    // With a due time and period of 1 ms, callbacks fire about every millisecond
                    // and each one sends at most one line.
                    _timer.Change(1, 1);
                }
                _messages.Enqueue(line_output);
                // Example: with 300 lines queued, adding a 301st drops the oldest, leaving 300.
                while (_messages.Count > INTERNAL_QUEUE_CAPACITY)
                {
                    _messages.TryDequeue(out var s);
                }
            }
            else
            {
                base.WriteLineCallback(line_output);
            }
        }

        private async Task _Write(string message)
        {
            if (!string.IsNullOrEmpty(_user_id) && !string.IsNullOrEmpty(message))
            {
                var sbq = new SGAzure.ServiceBus.Queue(MESSAGE_EXPIRATION, new DebugLogger());
                await sbq.EnqueueAsync("remotelogging-" + _user_id, message);
            }
        }

        private async void _timer_cb(object state)
        {
            // Only the callback that swaps 0 to 1 proceeds; the others return at once instead of
            // waiting behind a slow send.
            if (Interlocked.CompareExchange(ref _is_busy, 1, 0) == 0)
            {
                try
                {
                    if (_messages.TryDequeue(out var s))
                    {
                        if (!string.IsNullOrEmpty(_user_id))
                        {
                            // Each message is prefixed with the count of lines still waiting, e.g.
                            // "[12],text".
                            await _Write($"[{_messages.Count}]," + s);
                        }
                        else
                        {
                            base.WriteLineCallback(s);
                        }
                    }
                }
                catch (Exception e)
                {
                    base.WriteLineCallback(e.Message);
                }
                finally
                {
                    // Reset in finally so a failed send can't leave the flag at 1 and block every
                    // later send.
                    _is_busy = 0;
                }
            }
        }
    }
}
