/*
 * Wraps a named memory-mapped region and a named mutex that share one name stem, so another
 * process opening the same names sees the same bytes and the same lock. Create opens or creates
 * both and zeroes the region. The ReadUlong overloads take the mutex, read 64-bit values through
 * the view accessor, and release the mutex before returning. Create must succeed before any read,
 * since the reads use the mutex and accessor it sets.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;

using KRLogModule;

using KRResources;

namespace MineVan.KRResources.Patch
{
    public class KRSharedMemory: IDisposable
    {
        private readonly KRLogger _logger = KRLog.Factory.CreateLogger<KRSharedMemory>();

        private MemoryMappedFile? _memoryMappedFile = null;
        private Mutex? _mutex = null;
        private MemoryMappedViewAccessor? _viewAccessor = null;

        /// <summary>
        /// Calling this again after a successful Create returns 0 and keeps the existing mapping,
        /// even when given a different key. On any exception the exception's HResult is returned as
        /// the error code.
        /// </summary>
        public int Create(string key, int size)
        {
            if(_viewAccessor != null) {
                _logger.LogInformation("Shared memory was created");
                return 0;
            }

            try
            {
                // CreateOrOpen reuses an existing mapping with this name, so the zero-fill below
                // also clears whatever another process had written there.
                _memoryMappedFile = MemoryMappedFile.CreateOrOpen(key, size);
                // Created unowned. Its name is the key plus _mutex, which any cooperating process
                // must use to lock the same data.
                _mutex = new Mutex(false, key + "_mutex");
                _viewAccessor = _memoryMappedFile.CreateViewAccessor();

                byte[] data = new byte[size];
                _viewAccessor.WriteArray(0, data, 0, data.Length);
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to open shared memory, key: {key}, size: {size}", exception: e);
                return e.HResult;
            }

            return 0;
        }

        public void Dispose()
        {
            if(_viewAccessor != null)
            {
                _viewAccessor.Dispose();
            }

            if (_memoryMappedFile != null)
            {
                _memoryMappedFile.Dispose();
            }

            if (_mutex != null)
            {
                _mutex.Dispose();
            }
        }

        /// <summary>
        /// Reads count consecutive ulongs starting at byte offset, 8 bytes apart; offset 0 with
        /// count 6 covers bytes 0 to 47. A null timeout waits forever. A timeout, a wait exception
        /// or a read exception returns false, and data then holds zeros or a partly filled result.
        /// </summary>
        public bool ReadUlong(int offset, int count, out ulong[] data, TimeSpan? timeout = null)
        {
            data = new ulong[count];

            try
            {
                bool ret = false;
                if (timeout == null)
                {
                    ret = _mutex.WaitOne();
                }
                else
                {
                    ret = _mutex.WaitOne(timeout.Value);
                }

                if(ret == false)
                {
                    _logger.LogError($"Failed to lock shared memory");
                    return false;
                }

            }catch(Exception e)
            {
                _logger.LogError($"Failed to lock shared memory", exception: e);
                return false;
            }

            try
            {
                for(int i = 0; i < count; i++)
                {
                    data[i] = _viewAccessor.ReadUInt64(offset + i * Marshal.SizeOf<ulong>());
                }
            }catch (Exception e)
            {
                // The mutex is released in the same call, on the thread that acquired it, as Mutex
                // requires; this holds on both the error path and the success path.
                _mutex.ReleaseMutex();
                _logger.LogError($"Failed to read data from shared memory", exception: e);
                return false;
            }
            
            _mutex.ReleaseMutex();
            return true;
        }

        /// <summary>
        /// Single-value form of the read above, with the same locking and failure rules; data is 0
        /// whenever false is returned.
        /// </summary>
        public bool ReadUlong(int offset, out ulong data, TimeSpan? timeout = null)
        {
            data = 0;

            try
            {
                bool ret = false;
                if (timeout == null)
                {
                    ret = _mutex.WaitOne();
                }
                else
                {
                    ret = _mutex.WaitOne(timeout.Value);
                }

                if (ret == false)
                {
                    _logger.LogError($"Failed to lock shared memory");
                    return false;
                }

            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to lock shared memory", exception: e);
                return false;
            }

            try
            {
                data = _viewAccessor.ReadUInt64(offset);
            }
            catch (Exception e)
            {
                _mutex.ReleaseMutex();
                _logger.LogError($"Failed to read data from shared memory", exception: e);
                return false;
            }

            _mutex.ReleaseMutex();
            return true;
        }
    }
}
