// Part of the stand-in platform: the UI thread. One thread runs every callback that the app posts,
// through its SynchronizationContext and a MAUI dispatcher, so every await in the app comes back to it.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace StandIn;

public sealed class UiThread : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> queue = new();
    readonly Thread thread;
    long lastWork = Environment.TickCount64;
    bool running;

    /// <summary>An exception that escaped the app, such as one thrown in an async void handler.</summary>
    public event Action<Exception>? Unhandled;

    public UiThread()
    {
        thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == thread;

    void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var (callback, state) in queue.GetConsumingEnumerable())
        {
            Volatile.Write(ref running, true);
            try { callback(state); }
            catch (Exception ex) { Unhandled?.Invoke(ex); }
            Interlocked.Exchange(ref lastWork, Environment.TickCount64);
            Volatile.Write(ref running, false);
        }
    }

    public override void Post(SendOrPostCallback callback, object? state)
    {
        Interlocked.Exchange(ref lastWork, Environment.TickCount64);
        // Once the platform stops, what the app still posts is dropped.
        try { queue.Add((callback, state)); }
        catch (InvalidOperationException) when (queue.IsAddingCompleted) { }
    }

    public override void Send(SendOrPostCallback callback, object? state)
    {
        if (IsCurrent) { callback(state); return; }
        Invoke(() => { callback(state); return 0; });
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs the function on the UI thread and waits for its result.</summary>
    public T Invoke<T>(Func<T> function)
    {
        if (IsCurrent) return function();
        using var done = new ManualResetEventSlim();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        Post(_ =>
        {
            try { result = function(); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            finally { done.Set(); }
        }, null);
        done.Wait();
        error?.Throw();
        return result;
    }

    public void Invoke(Action action) => Invoke(() => { action(); return 0; });

    /// <summary>
    /// True once nothing has run on the UI thread for the given time and nothing waits, there or in
    /// the thread pool, where the app's awaits finish before they come back here.
    /// </summary>
    public bool QuietFor(TimeSpan time) => queue.Count == 0 && !Volatile.Read(ref running) && ThreadPool.PendingWorkItemCount == 0
        && Environment.TickCount64 - Interlocked.Read(ref lastWork) >= time.TotalMilliseconds;

    public void Stop() => queue.CompleteAdding();
}

/// <summary>MAUI's dispatcher on the UI thread.</summary>
sealed class UiDispatcher(UiThread ui) : IDispatcher, IDispatcherProvider
{
    public bool IsDispatchRequired => !ui.IsCurrent;

    public bool Dispatch(Action action)
    {
        ui.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>Every thread dispatches to the one UI thread.</summary>
    public IDispatcher GetForCurrentThread() => this;

    sealed class Timer(UiDispatcher dispatcher) : IDispatcherTimer
    {
        System.Threading.Timer? timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            timer = new System.Threading.Timer(_ => dispatcher.Dispatch(() =>
            {
                if (!IsRunning) return;
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}
