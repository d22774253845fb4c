/*
 * Each 16 ms tick passes the latest Total and Current to UIUpdateHandler, so producers can set
 * them at any rate while the UI refreshes at a capped pace.
 */
namespace MineVanUpdater.KRCommon;

internal class KRProgressUIUpdateScheduler : KRUIUpdateScheduler
{
    public long Total { get; set; } = 0;
    public long Current { get; set; } = 0;

    public KRProgressUIUpdateScheduler() : base(16) { }

    protected override void Update()
    {
        UIUpdateHandler?.Invoke(Total, Current);
    }

    public delegate void UpdateCallback(long total, long current);

    public UpdateCallback? UIUpdateHandler { get; set; } = null;
}
