/*
 * Common control for tasks whose RunImpl executes synchronously on the caller's thread. Run clears
 * any pause and installs a fresh cancellation source. While Run blocks, Pause, Resume and Stop
 * must come from another thread; they steer the subclass loop, which waits on _pauseEvent and
 * checks the source between items.
 */
using MineVanUpdater.KRCommon;
using MineVanUpdater.KREventArgs;

namespace MineVanUpdater.KRTask
{
    internal abstract class KRTaskBase
    {
        public KRTaskType Type { get; private set; }
        public KRResult Result { get; internal set; }
        
        protected CancellationTokenSource? _cancellationTokenSource;
        
        protected readonly ManualResetEvent _pauseEvent = new ManualResetEvent(true);

        public event EventHandler<KRProgressChangedEventArgs>? ProgressHandler;

        public KRTaskBase(KRTaskType type)
        {
            Type = type;
        }

        public KRResult Run()
        {
            _pauseEvent.Set();
            _cancellationTokenSource = new CancellationTokenSource();
            return RunImpl();
        }

        public virtual void Stop()
        {
            // Resuming after cancelling lets a paused subclass loop wake, see the cancellation and
            // return instead of staying blocked.
            _cancellationTokenSource?.Cancel();
            Resume();
        }

        public virtual void Pause()
        {
            _pauseEvent.Reset();
        }

        public virtual void Resume()
        {
            _pauseEvent.Set();
        }
        protected void OnTaskProgressChanged(object? sender, KRProgressChangedEventArgs e)
        {
            ProgressHandler?.Invoke(this, e);
        }
        protected abstract KRResult RunImpl();
    }
}
