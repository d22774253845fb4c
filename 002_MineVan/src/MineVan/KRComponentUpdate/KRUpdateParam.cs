/*
 * Input for one component update: candidate CDN bases used in turn, the directory the package
 * unpacks into, and the package description. IsValid requires all three to be usable.
 */
using System.Collections.Generic;

namespace MineVan.KRComponentUpdate
{
    public class KRUpdateParam
    {
        public List<string> CdnList { get; set; } = new();

        public string UnzipPath { get; set; } = string.Empty;

        public MineVanResourceParam Resource { get; set; } = new();

        public bool IsValid()
        {
            return CdnList.Count != 0
                   && !string.IsNullOrEmpty(UnzipPath)
                   && Resource.IsValid();
        }
    }
}
