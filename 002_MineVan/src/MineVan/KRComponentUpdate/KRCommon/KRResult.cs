namespace MineVan.KRComponentUpdate.KRCommon;

/// <summary>
/// Outcome of an operation; Result holds a status or HRESULT detail code.
/// </summary>
public class KRResult
{
    public KRError Error { get; set; }
    public long Result { get; set; }
    public string? Message { get; set; }
}
