/*
 * Once a second reports bytes gained since the previous tick: CurrentProgress moving from
 * 5,000,000 to 6,048,576 gives a speed of 1,048,576. Reset zeroes both counters before a new run.
 */
using System.Windows.Threading;

namespace MineVan.KRComponentUpdate.KRCommon;

internal class KRSpeedUIUpdateScheduler : KRUIUpdateScheduler
{
    private readonly DispatcherTimer _timer = new();
    public delegate void UpdateCallback(long speed);
    private long _lastProgress;
    public long CurrentProgress { get; set; }
    public UpdateCallback? UIUpdateHandler { get; set; }
    
    public KRSpeedUIUpdateScheduler() : base(1000)
    {
    }

    public void Reset()
    {
        _lastProgress = 0;
        CurrentProgress = 0;
    }

    protected override void Update()
    {
        var speed = CurrentProgress - _lastProgress;
        _lastProgress = CurrentProgress;
        UIUpdateHandler?.Invoke(speed);
    }
}
