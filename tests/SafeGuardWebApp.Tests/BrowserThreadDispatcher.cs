/*
 * Runs queued work items one at a time on a single background thread whose synchronization context
 * posts back into the same queue, so awaits started there resume there. Callers on other threads
 * enqueue through InvokeAsync and block until the item has run, while callers already on that
 * thread run it inline. Timer callbacks whose captured execution context carries this dispatcher
 * are rewritten, by reflection over the runtime's timer queues, to post into the queue instead of
 * firing on a pool thread. The rewrite runs after every work item and every few milliseconds on a
 * watcher thread, until Dispose closes the queue.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace SafeGuardWebApp.Tests
{
    /// <summary>
    /// Runs all the renderer's work, the continuations of what it starts and the callbacks of the
    /// timers it creates on one thread, as WebAssembly does in the browser: the pages rely on that
    /// (StateHasChanged from their timer callbacks, locks held across awaits).
    /// </summary>
    public sealed class BrowserThreadDispatcher : Dispatcher, IDisposable
    {
        /// <summary>
        /// InvokeAsync, the context's Post and redirected timers all feed this one queue, and only
        /// _thread takes from it, which is what keeps the work in order.
        /// </summary>
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public BrowserThreadDispatcher()
        {
            var context = new BrowserContext(this);
            _thread = new Thread(() =>
            {
                // Awaits inside work items capture this context, so their continuations are posted
                // back into _work rather than resuming on the pool.
                SynchronizationContext.SetSynchronizationContext(context);
                // Marks this thread's execution context; the value flows into every task and timer
                // started from here, and _OwnedBy later looks for it.
                _browser.Value = this;
                // Blocks while the queue is empty; after Dispose it drains the items already
                // queued and then ends, so the thread exits.
                foreach (var work in _work.GetConsumingEnumerable())
                {
                    try
                    {
                        work();
                        // Redirects any timer the item just created before the loop takes the next
                        // item.
                        _RedirectTimers(context);
                    }
                    catch (Exception e)
                    {
                        // Exceptions from InvokeAsync work go into the returned task, so this
                        // catches posted continuations, timer callbacks and redirect errors; the
                        // loop keeps running.
                        Errors.Enqueue(e);
                    }
                }
            }) { IsBackground = true, Name = "browser" };
            _thread.Start();
            // A timer made in a long piece of work (a first render) would otherwise fire once on another thread before that work ends.
            new Thread(() =>
            {
                // Polls until Dispose completes adding; the thread then ends by itself.
                while (!_work.IsAddingCompleted)
                {
                    _RedirectTimers(context);
                    Thread.Sleep(TIMER_WATCH_MS);
                }
            }) { IsBackground = true, Name = "browser timers" }.Start();
        }

        private const int TIMER_WATCH_MS = 5;

        /// <summary>What the pages left unhandled (the browser would show its error bar).</summary>
        public ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();

        /// <summary>
        /// The renderer uses this to choose between running inline and marshalling through
        /// InvokeAsync.
        /// </summary>
        public override bool CheckAccess() => Thread.CurrentThread == _thread;

        public override Task InvokeAsync(Action workItem) => InvokeAsync(() => { workItem(); return true; });

        public override Task InvokeAsync(Func<Task> workItem) => InvokeAsync<Task>(workItem).Unwrap();

        public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) => InvokeAsync<Task<TResult>>(workItem).Unwrap();

        public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem)
        {
            // RunContinuationsAsynchronously keeps code awaiting this task from running inside
            // SetResult on the browser thread while the item is still finishing.
            var result = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action work = () =>
            {
                try
                {
                    result.SetResult(workItem());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            };
            // On the browser thread the item runs inline, since enqueueing and waiting would block
            // the only thread able to run it.
            if (CheckAccess())
            {
                work();
            }
            else
            {
                // As the renderer's own dispatcher runs work inline, the caller goes on once the work has run
                // up to its first await.
                using var ran = new ManualResetEventSlim();
                // After Dispose nothing is queued and the caller doesn't wait; the returned task
                // then never completes.
                if (_TryAdd(() => { work(); ran.Set(); }))
                {
                    ran.Wait();
                }
            }
            return result.Task;
        }

        #region Timers

        /// <summary>
        /// Static so every instance can read it, but the value compared is the instance, so two
        /// dispatchers in one process never claim each other's timers.
        /// </summary>
        private static readonly AsyncLocal<BrowserThreadDispatcher> _browser = new AsyncLocal<BrowserThreadDispatcher>();
        private static readonly Assembly _core = typeof(Timer).Assembly;
        private static readonly BindingFlags _fields = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Internal runtime type whose private fields are read by name below.
        /// </summary>
        private static readonly Type _timer_type = _core.GetType("System.Threading.TimerQueueTimer");

        /// <summary>
        /// Has the callbacks of the timers created on this thread (and in what it started) run on this thread.
        /// </summary>
        private void _RedirectTimers(SynchronizationContext context)
        {
            // Every timer queue the runtime holds; each keeps its timers in two linked lists.
            var queues = (Array)_core.GetType("System.Threading.TimerQueue").GetProperty("Instances", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (var queue in queues)
            {
                // Holding the queue's own lock keeps the lists from changing while they are walked
                // and callbacks swapped.
                using (((Lock)queue.GetType().GetProperty("SharedLock", _fields | BindingFlags.Public).GetValue(queue)).EnterScope())
                {
                    foreach (var list in new[] { "_shortTimers", "_longTimers" })
                    {
                        for (var timer = queue.GetType().GetField(list, _fields).GetValue(queue); timer != null; timer = _timer_type.GetField("_next", _fields).GetValue(timer))
                        {
                            var callback = (TimerCallback)_timer_type.GetField("_timerCallback", _fields).GetValue(timer);
                            var owner = _timer_type.GetField("_executionContext", _fields).GetValue(timer) as ExecutionContext;
                            // Wrapped timers are skipped, or each later pass would wrap them
                            // again; timers without a captured context are skipped because their
                            // owner can't be read.
                            if (callback.Target is not TimerRedirect && owner != null && _OwnedBy(owner))
                            {
                                _timer_type.GetField("_timerCallback", _fields).SetValue(timer, (TimerCallback)new TimerRedirect(callback, context).Run);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs a probe inside the timer's captured context and reads the flowed AsyncLocal there:
        /// a timer created on the browser thread sees this instance and yields true, one created on
        /// a test thread sees null.
        /// </summary>
        private bool _OwnedBy(ExecutionContext owner)
        {
            bool owned = false;
            ExecutionContext.Run(owner, _ => owned = _browser.Value == this, null);
            return owned;
        }

        private sealed class TimerRedirect
        {
            private readonly TimerCallback _callback;
            private readonly SynchronizationContext _context;

            public TimerRedirect(TimerCallback callback, SynchronizationContext context)
            {
                _callback = callback;
                _context = context;
            }

            /// <summary>
            /// Posting lets the timer thread return at once; the original callback later runs in
            /// queue order on the browser thread, or is dropped if the queue is closed.
            /// </summary>
            public void Run(object state) => _context.Post(s => _callback(s), state);
        }

        #endregion

        /// <summary>False once the browser is closed.</summary>
        private bool _TryAdd(Action work)
        {
            try
            {
                // BlockingCollection throws InvalidOperationException once CompleteAdding has run.
                _work.Add(work);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Stops new work and ends the watcher loop; items already queued still run.
            _work.CompleteAdding();
        }

        private sealed class BrowserContext : SynchronizationContext
        {
            private readonly BrowserThreadDispatcher _dispatcher;

            public BrowserContext(BrowserThreadDispatcher dispatcher)
            {
                _dispatcher = dispatcher;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _dispatcher._TryAdd(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                // On the browser thread InvokeAsync runs inline, so this doesn't deadlock; an
                // exception from d comes out of Wait as an AggregateException.
                _dispatcher.InvokeAsync(() => d(state)).Wait();
            }
        }
    }
}
