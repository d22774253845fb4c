/*
 * Each one-second tick reports CurrentProgress minus its value at the previous tick; for example
 * 5000 then 7500 reports 2500.
 */
using System.Windows.Threading;

namespace MineVanUpdater.KRCommon;

internal class KRSpeedUIUpdateScheduler : KRUIUpdateScheduler
{
    public KRSpeedUIUpdateScheduler() : base(1000) { }

    /// <summary>
    /// Both values must be cleared together; clearing only CurrentProgress would make the next tick
    /// report a negative delta.
    /// </summary>
    public void Reset()
    {
        _lastProgress = 0;
        CurrentProgress = 0;
    }

    protected override void Update()
    {
        long speed = CurrentProgress - _lastProgress;
        _lastProgress = CurrentProgress;
        if (UIUpdateHandler is not null)
        {
            UIUpdateHandler(speed);
        }
    }

    public delegate void UpdateCallback(long speed);
    public UpdateCallback? UIUpdateHandler { get; set; } = null;
    public long CurrentProgress { get; set; } = 0;
    private long _lastProgress = 0;
    private readonly DispatcherTimer _timer = new();
}
