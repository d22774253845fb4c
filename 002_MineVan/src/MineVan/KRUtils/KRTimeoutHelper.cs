/*
 * One-shot timeout: Start arms a timer that does not repeat. When it elapses, the callback is
 * posted to the synchronization context captured at construction, or to a default one that runs on
 * the thread pool. Calling Finish before that post runs suppresses the callback, and Reset clears
 * both flags for reuse.
 */
using System.Threading;

namespace KRSharedUtils;

public class KRTimeoutHelper : IDisposable
{
    private int _isTimeout;

    private int _isFinished;

    private readonly System.Timers.Timer _timer;

    private readonly SynchronizationContext? _syncContext;

    public bool IsTimeout => _isTimeout == 1;

    public bool IsFinished => _isFinished == 1;

    public KRTimeoutHelper(TimeSpan timeout, Action timeoutCallback)
    {
        Reset();
        _timer = new System.Timers.Timer
        {
            Interval = timeout.TotalMilliseconds,
            AutoReset = false,
            Enabled = false
        };
        _timer.Elapsed += (s, e) =>
        {
            _syncContext?.Post(o =>
            {
                // The timeout flag is set even when the callback is then skipped because Finish
                // already ran.
                Interlocked.Exchange(ref _isTimeout, 1);
                if (IsFinished) return;

                timeoutCallback?.Invoke();

            }, null);
        };
        _syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
    }

    public void Dispose()
    {
        _timer.Dispose();
    }

    public void Reset()
    {
        Interlocked.Exchange(ref _isTimeout, 0);
        Interlocked.Exchange(ref _isFinished, 0);
    }

    public void Start()
    {
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    public void Finish()
    {
        Interlocked.Exchange(ref _isFinished, 1);
    }
}
