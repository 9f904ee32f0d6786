using System.Collections.Concurrent;

namespace SafeGuardWebApp.Tests
{
    /// <summary>
    /// Runs all the renderer's work, and the continuations of what it starts, on one thread, as
    /// WebAssembly does in the browser: the pages rely on that (StateHasChanged from their own
    /// callbacks, locks held across awaits).
    /// </summary>
    public sealed class BrowserThreadDispatcher : Dispatcher, IDisposable
    {
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public BrowserThreadDispatcher()
        {
            var context = new BrowserContext(this);
            _thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(context);
                foreach (var work in _work.GetConsumingEnumerable())
                {
                    try
                    {
                        work();
                    }
                    catch (Exception e)
                    {
                        Errors.Enqueue(e);
                    }
                }
            }) { IsBackground = true, Name = "browser" };
            _thread.Start();
        }

        /// <summary>What the pages left unhandled (the browser would show its error bar).</summary>
        public ConcurrentQueue<Exception> Errors { get; } = new ConcurrentQueue<Exception>();

        public override bool CheckAccess() => Thread.CurrentThread == _thread;

        public override Task InvokeAsync(Action workItem) => InvokeAsync(() => { workItem(); return true; });

        public override Task InvokeAsync(Func<Task> workItem) => InvokeAsync<Task>(workItem).Unwrap();

        public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) => InvokeAsync<Task<TResult>>(workItem).Unwrap();

        public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem)
        {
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
            if (CheckAccess())
            {
                work();
            }
            else
            {
                // As the renderer's own dispatcher runs work inline, the caller goes on once the work has run
                // up to its first await.
                using var ran = new ManualResetEventSlim();
                if (_TryAdd(() => { work(); ran.Set(); }))
                {
                    ran.Wait();
                }
            }
            return result.Task;
        }

        /// <summary>False once the browser is closed.</summary>
        private bool _TryAdd(Action work)
        {
            try
            {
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
                _dispatcher.InvokeAsync(() => d(state)).Wait();
            }
        }
    }
}
