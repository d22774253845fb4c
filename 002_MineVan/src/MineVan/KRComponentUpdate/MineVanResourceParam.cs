/*
 * Describes the single update package: its path relative to a CDN, its MD5 and byte size for the
 * download, the expected filechecklist.json MD5 used by the precheck, and its version.
 */
using System;

namespace MineVan.KRComponentUpdate
{
    public class MineVanResourceParam
    {
        public string Path { get; set; } = string.Empty;

        public string Md5 { get; set; } = string.Empty;

        /// <summary> filechecklist.json MD5 </summary>
        public string FileCheckListMd5 { get; set; } = string.Empty;

        public long Size { get; set; }

        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// FileCheckListMd5 is not checked. Version must have at least major.minor, so "1.2" passes
        /// and "1" fails.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrEmpty(Path)
                   && !string.IsNullOrEmpty(Md5)
                   && Size > 0
                   && System.Version.TryParse(Version, out var v);
        }
    }
}
