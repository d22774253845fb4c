/*
 * Declares two internal data records: a pair of size and count totals, and a pack segment linking
 * a name and temp directory to indices and an update flag.
 */
using KRLogModule;
using KRSharedUtils;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace KRResources
{
    internal class KRPartialProgress
    {
        public long fileSize;
        public long fileCount;
    }

    internal class KRPackApplySegment
    {
        public string PackName = "";
        public string TempDir = "";
        public List<int> GlobalIndices = new();
        public bool HasNewUpdate = true;
    }
}
