/*
 * Process-wide singleton that holds the current user's phone, Cuid and token as mutable strings,
 * each starting empty.
 */
namespace KRResources;

public class KRUserInfoCache
{
    private static readonly KRUserInfoCache _instance = new();

    private KRUserInfoCache()
    {
    }

    public static KRUserInfoCache Instance => _instance;

    public string Phone { get; set; } = "";

    public string Cuid { get; set; } = "";

    public string Token { get; set; } = "";
}
