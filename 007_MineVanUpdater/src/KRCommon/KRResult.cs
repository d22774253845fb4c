/*
 * Operation outcome: error kind, a numeric detail such as an HResult or HTTP status, and text.
 */
namespace MineVanUpdater.KRCommon;

internal class KRResult
{
    public KRError Error { get; set; } = KRError.NO_ERROR;
    public long Result { get; set; } = 0;
    public string? Message { get; set; } = null;
}
