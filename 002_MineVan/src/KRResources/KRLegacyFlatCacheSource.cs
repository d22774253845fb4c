/*
 * A sealed data holder with three settable properties, two strings defaulting to empty and a
 * boolean, and no behavior.
 */
using KRLogModule;
using MineVan;
using MineVan.KRResources.Patch;
using MineVan.KRTrack;
using KRSharedUtils;
using KRTrackReportModule;

namespace KRResources
{
    internal sealed class KRLegacyFlatCacheSource
    {
        public string CacheDirName { get; set; } = "";
        public string CacheDirPath { get; set; } = "";
        public bool ClearTopLevelReuseAfterUse { get; set; }
    }
}
