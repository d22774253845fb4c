/*
 * Keeps a process-wide registry of patch executors so they can be stopped together. Create
 * registers each new executor under its hash code, Destroy kills, disposes and unregisters one,
 * and DestroyAll does the same for every registered executor. The dictionary is only touched while
 * holding _lock.
 */
using KRLogModule;

namespace MineVan.KRResources.Patch
{
    public class KRPatchExecutorFactory
    {
        private static readonly Dictionary<int, KRResourcePatchExecutor> _patchExecutorDict = new ();
        private static readonly object _lock = new object();

        public static KRResourcePatchExecutor Create()
        {
            KRResourcePatchExecutor executor = new KRResourcePatchExecutor();
            int hashCode = executor.GetHashCode();
            lock (_lock)
            {
                // Indexer assignment overwrites any entry with an equal hash code instead of
                // throwing.
                _patchExecutorDict[hashCode] = executor;
            }
            return executor;
        }

        public static void Destroy(KRResourcePatchExecutor patchExecutor)
        {
            int hashCode = patchExecutor.GetHashCode();
            patchExecutor.Kill();
            patchExecutor.Dispose();
            lock (_lock)
            {
                _patchExecutorDict.Remove(hashCode);
            }
        }

        public static void DestroyAll()
        {
            lock (_lock)
            {
                foreach (KRResourcePatchExecutor patchExecutor in _patchExecutorDict.Values)
                {
                    patchExecutor.Kill();
                    patchExecutor.Dispose();
                }
                _patchExecutorDict.Clear();
            }
        }
    }
}
