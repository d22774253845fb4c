/*
 * Base for timer-driven UI refreshers: the constructor sets a DispatcherTimer to the interval in
 * milliseconds and routes each tick to Update between Start and Stop.
 */
using System;
using System.Windows.Threading;

namespace MineVan.KRComponentUpdate.KRCommon;

internal abstract class KRUIUpdateScheduler
{
    private DispatcherTimer _timer = new();
    public int Interval { get; init; }

    public KRUIUpdateScheduler(int interval)
    {
        Interval = interval;
        _timer.Tick += (s,e) => Update();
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
