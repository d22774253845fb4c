/*
 * Holds two constant JSON file names, kr_gchild.json and kr_cps_pkgid.json.
 */
namespace MineVan
{
    namespace KRCps
    {
        class KRCpsFileName
        {
            public const string GClid = "kr_gchild.json";

            public const string Cps = "kr_cps_pkgid.json";
        }
    }
}
