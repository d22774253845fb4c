namespace KRSharedUtils;

/// <summary>
/// Runs queued tasks on the thread pool with at most the given number running at once.
/// </summary>
public class KRLimitedConcurrencyLevelTaskScheduler : TaskScheduler
{
    /// <summary>
    /// Set only while a pool thread is inside this scheduler's drain loop; only such threads may
    /// inline tasks.
    /// </summary>
    [ThreadStatic]
    private static bool s_currentThreadIsProcessingItems;

    private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
    private readonly int _maxDegreeOfParallelism;
    /// <summary>
    /// Number of pool work items draining the list. It is changed only under the _tasks lock and
    /// never exceeds _maxDegreeOfParallelism.
    /// </summary>
    private int _delegatesQueuedOrRunning;

    public KRLimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism)
    {
        if (maxDegreeOfParallelism < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
        }

        _maxDegreeOfParallelism = maxDegreeOfParallelism;
    }

    public sealed override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

    protected sealed override void QueueTask(Task task)
    {
        lock (_tasks)
        {
            _tasks.AddLast(task);
            // A new pool worker starts only below the limit; otherwise the task waits for an
            // active worker to take it from the list.
            if (_delegatesQueuedOrRunning < _maxDegreeOfParallelism)
            {
                ++_delegatesQueuedOrRunning;
                NotifyThreadPoolOfPendingWork();
            }
        }
    }

    private void NotifyThreadPoolOfPendingWork()
    {
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            s_currentThreadIsProcessingItems = true;
            try
            {
                while (true)
                {
                    Task item;
                    lock (_tasks)
                    {
                        if (_tasks.Count == 0)
                        {
                            // The worker lowers the count under the same lock as the empty check.
                            // A QueueTask racing with this exit therefore either adds the task
                            // before the check, or sees the lowered count and starts a worker.
                            --_delegatesQueuedOrRunning;
                            break;
                        }

                        item = _tasks.First!.Value;
                        _tasks.RemoveFirst();
                    }

                    TryExecuteTask(item);
                }
            }
            finally
            {
                s_currentThreadIsProcessingItems = false;
            }
        }, null);
    }

    protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
    {
        // Inlining only on a thread already running this scheduler's work keeps the limit.
        if (!s_currentThreadIsProcessingItems)
        {
            return false;
        }

        // A queued task must come out of the list first, or a worker would dequeue it too.
        if (taskWasPreviouslyQueued && !TryDequeue(task))
        {
            return false;
        }

        return TryExecuteTask(task);
    }

    protected sealed override bool TryDequeue(Task task)
    {
        lock (_tasks)
        {
            return _tasks.Remove(task);
        }
    }

    protected sealed override IEnumerable<Task> GetScheduledTasks()
    {
        lock (_tasks)
        {
            // The copy lets callers enumerate it outside the lock.
            return _tasks.ToArray();
        }
    }
}
