/*
 * Base for throttled UI refreshes: a DispatcherTimer calls the subclass's Update on every tick,
 * every Interval milliseconds, between Start and Stop.
 */
using System.Windows.Threading;

namespace MineVanUpdater.KRCommon;

internal abstract class KRUIUpdateScheduler
{
    public int Interval { get; init; }
    /// <summary>
    /// A DispatcherTimer runs on the dispatcher of the thread that creates it, so Update executes
    /// there.
    /// </summary>
    private readonly DispatcherTimer _timer = new();

    public KRUIUpdateScheduler(int interval)
    {
        Interval = interval;

        _timer.Tick += (s, e) =>
        {
            Update();
        };

        _timer.Interval = TimeSpan.FromMilliseconds(interval);
    }

    public void Start()
    {
        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    protected abstract void Update();
}
