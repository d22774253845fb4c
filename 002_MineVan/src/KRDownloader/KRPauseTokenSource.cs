using System.Threading;
using System.Threading.Tasks;

namespace KRDownloader;

// 暂停功能令牌
public record KRPauseToken
{
    // 令牌所属的 Source
    private readonly KRPauseTokenSource _tokenSource;
    
    // bool值，表示 Source 是否暂停
    public bool IsPaused => _tokenSource?.IsPaused ?? false;

    // 构造函数声明为 internal，只允许 KRPauseTokenSource 创建 KRPauseToken 实例
    internal KRPauseToken(KRPauseTokenSource source)
    {
        _tokenSource = source;
    }

    // 方法，用于在 Source _tcsPaused 未就绪时等待，直到 _tcsPaused 就绪
    public Task WaitWhilePausedAsync()
    {
        if (IsPaused == false)
        {
            return Task.FromResult(true);
        }
        return _tokenSource.WaitWhilePausedAsync();
    }
}

// 暂停功能令牌 Source
public class KRPauseTokenSource
{
    // 内部的 TaskCompletionSource，用于控制任务的暂停和恢复
    private volatile TaskCompletionSource<bool> _tcsPaused;

    // 用于获取令牌的属性，返回一个 KRPauseToken 实例
    public KRPauseToken Token => new KRPauseToken(this);
    // 用于判断当前令牌是否被暂停的属性
    public bool IsPaused => _tcsPaused != null;

    /// <summary>
    /// 暂停（Pause）
    /// </summary>
    public void Pause()
    {
        // A new source is installed only if none exists, so repeated Pause calls keep the one
        // waiters already hold.
        // Waiters continue on the thread pool, not inside Resume on the caller's thread.
        Interlocked.CompareExchange(ref _tcsPaused, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), null);
    }

    /// <summary>
    /// 恢复（Resume）
    /// </summary>
    public void Resume()
    {
        TaskCompletionSource<bool> tcs;
        // The source is swapped to null before it is completed, so among concurrent Resume calls
        // only one wins and SetResult runs once.
        do
        {
            tcs = _tcsPaused;
            if (tcs == null)
            {
                return;
            }
        } while (Interlocked.CompareExchange(ref _tcsPaused, null, tcs) != tcs);

        tcs.SetResult(true);
    }

    /// <summary>
    /// 在 _tcsPaused 就绪前等待（异步操作）
    /// </summary>
    /// <returns>返回一个任务，当所有的 _tcsPaused 都就绪时该任务会被设置完成</returns>
    internal Task WaitWhilePausedAsync()
    {
        // The field is read once, so a Resume racing with this call yields a completed task, never
        // null.
        return _tcsPaused?.Task ?? Task.FromResult(true);
    }
}
