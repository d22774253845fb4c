/*
 * Every 16 ms, about 60 times a second, hands the latest Total and Current to UIUpdateHandler, so
 * producers only overwrite the properties.
 */
using System.Windows.Threading;

namespace MineVan.KRComponentUpdate.KRCommon;

internal class KRProgressUIUpdateScheduler : KRUIUpdateScheduler
{
    public delegate void UpdateCallback(long total, long current);
    public long Total { get; set; }
    public long Current { get; set; }
    public UpdateCallback? UIUpdateHandler { get; set; }

    public KRProgressUIUpdateScheduler() : base(16)
    {
    }

    protected override void Update()
    {
        UIUpdateHandler?.Invoke(Total, Current);
    }
}
