/*
 * Keeps one process-wide slot for the running task and a last-in-first-out stack of the tasks it
 * has preempted. SubmitTask starts a task when idle, or restarts it when its TaskId matches the
 * current one. A different task is parked in a single pending-confirm slot until OnConfirmResult
 * accepts it, which stops the current task, pushes it onto the stack and starts the newcomer. When
 * the running task finishes, is stopped externally, or its launch throws, the top of the stack is
 * popped and run. A popped task goes through ResumeAction if a same-game, different-bundle
 * preemption marked it dirty. None of these methods take a lock.
 */
using System;
using System.Collections.Generic;

using MineVan.KRWebView.Model;

using KRLogModule;

namespace KRResources.Queue
{
    /// <summary>
    /// 抢占栈中的任务条目
    /// </summary>
    public class KRTaskItem
    {
        /// <summary>
        /// 游戏唯一 ID，用于判重和 dirty 标记的归属
        /// </summary>
        public string GameId { get; }

        /// <summary>
        /// Bundle 名称（可为空，对应"游戏整体更新"场景）
        /// </summary>
        public string BundleName { get; }

        /// <summary>
        /// 任务类型
        /// </summary>
        public KRTaskType TaskType { get; }

        /// <summary>
        /// 原始 H5 请求数据
        /// </summary>
        public KRH5CallClientModel ModelData { get; }

        /// <summary>
        /// 实际执行动作
        /// </summary>
        public Action ExecuteAction { get; }

        /// <summary>
        /// 中断动作
        /// </summary>
        public Action StopAction { get; }

        /// <summary>
        /// 是否被同游戏不同 Bundle 的抢占任务打断过（恢复时走重走流程）
        /// </summary>
        public bool IsDirty { get; private set; }

        /// <summary>
        /// 任务唯一标识，用于判断是否同一任务被重复提交
        /// </summary>
        public string TaskId => $"{GameId}_{BundleName}_{TaskType}";

        /// <summary>
        /// 恢复动作：dirty 任务出栈时调用
        /// </summary>
        public Action ResumeAction { get; }

        /// <summary>
        /// resumeAction is optional; a dirty task without one is restarted through ExecuteAction
        /// when popped.
        /// </summary>
        public KRTaskItem(string gameId, string bundleName, KRTaskType taskType, KRH5CallClientModel modelData, Action executeAction, Action stopAction, Action resumeAction = null)
        {
            GameId = gameId;
            BundleName = bundleName;
            TaskType = taskType;
            ModelData = modelData;
            ExecuteAction = executeAction;
            StopAction = stopAction;
            ResumeAction = resumeAction;
        }

        /// <summary>
        /// Nothing here clears the flag, so once set it applies to every later pop of this item.
        /// </summary>
        public void MarkDirty()
        {
            IsDirty = true;
        }

        /// <summary>
        /// Compares only the composed TaskId, so items with equal game, bundle and type match even
        /// when their actions or model data differ. A null and an empty BundleName both format as
        /// nothing, so game "g1" with either gives the prefix "g1__".
        /// </summary>
        public bool IsSameTask(KRTaskItem other)
        {
            return TaskId == other.TaskId;
        }
    }

    /// <summary>
    /// 全局任务抢占栈：
    /// - 同一时间只有一个正在执行的任务，被抢占时入栈
    /// - 完成后自动从栈顶继续执行下一个任务
    /// - 栈为空时空闲等待新请求
    /// </summary>
    public class KRTaskStack
    {
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory uses its default thread-safe mode and creates the
        /// single instance on first access to Instance; the private constructor prevents any other
        /// instance.
        /// </summary>
        private static readonly Lazy<KRTaskStack> _lazyInstance = new Lazy<KRTaskStack>(() => new KRTaskStack());

        public static KRTaskStack Instance => _lazyInstance.Value;

        /// <summary>
        /// 当前正在执行的任务（null 表示空闲）
        /// </summary>
        private KRTaskItem _currentTask;

        /// <summary>
        /// 被抢占的任务栈，后进先出
        /// </summary>
        private readonly Stack<KRTaskItem> _pendingStack;

        /// <summary>
        /// 待用户确认的抢占任务（弹窗等待用户确认中）
        /// </summary>
        private KRTaskItem _pendingConfirmTask = null;

        private readonly KRLogger _logger;

        private KRTaskStack()
        {
            _pendingStack = new Stack<KRTaskItem>();
            _logger = KRLog.Factory.CreateLogger<KRTaskStack>();
        }

        /// <summary>
        /// 提交新任务：与当前任务不同时通过 onNeedConfirm 回调请求确认抢占
        /// </summary>
        /// <param name="newTask">新任务</param>
        /// <param name="onNeedConfirm">需要用户确认时的回调，参数为当前正在执行的任务</param>
        public void SubmitTask(KRTaskItem newTask, Action<KRTaskItem> onNeedConfirm = null)
        {
            // 若已有待确认请求，丢弃之前的（用户又发了新请求）
            if (_pendingConfirmTask != null) {
                _logger.LogInformation("TaskStack: Discard previous pending confirm task " + _pendingConfirmTask.TaskId);
                _pendingConfirmTask = null;
            }

            // 情况1：当前空闲，直接执行
            if (_currentTask == null) {
                _logger.LogInformation("TaskStack: Start task directly - " + newTask.TaskId);
                _currentTask = newTask;
                StartTask(newTask);
                return;
            }

            // 情况2：同一任务重复提交，重新启动
            if (_currentTask.IsSameTask(newTask)) {
                _logger.LogInformation("TaskStack: Same task " + newTask.TaskId + " re-submitted, restart");
                // The new instance replaces the old one, so a late finish callback carrying the
                // old instance fails the reference check in OnCurrentTaskFinished and is ignored.
                // The old run is not stopped here; ExecuteAction is simply invoked again.
                _currentTask = newTask;
                StartTask(newTask);
                return;
            }

            // 情况3：不同任务，暂存为待确认，通知 UI 层弹窗（不立即中断当前任务）
            _logger.LogInformation("TaskStack: Need confirm to preempt " + _currentTask.TaskId + " with " + newTask.TaskId);
            _pendingConfirmTask = newTask;
            // The callback receives the running task, not the new one. Without a callback, the
            // request waits until OnConfirmResult, a later SubmitTask or CancelAll.
            onNeedConfirm?.Invoke(_currentTask);
        }

        /// <summary>
        /// UI 层通知：用户的选择结果
        /// </summary>
        /// <param name="confirmed">true=用户确认抢占; false=取消</param>
        public void OnConfirmResult(bool confirmed)
        {
            if (_pendingConfirmTask == null) {
                _logger.LogInformation("TaskStack: OnConfirmResult called but no pending confirm task");
                return;
            }

            var newTask = _pendingConfirmTask;
            // The slot is cleared before either branch, so each request is answered at most once;
            // a repeated call returns early above.
            _pendingConfirmTask = null;

            if (!confirmed) {
                _logger.LogInformation("TaskStack: User cancelled preempt, discard " + newTask.TaskId);
                return;
            }

            // 用户确认抢占
            _logger.LogInformation("TaskStack: User confirmed preempt with " + newTask.TaskId);

            // 如果待确认期间当前任务完成了，直接开始新任务
            if (_currentTask == null) {
                _logger.LogInformation("TaskStack: Current task already finished, start " + newTask.TaskId + " directly");
                _currentTask = newTask;
                StartTask(newTask);
                return;
            }

            // By this point _currentTask is non-null, which ExecutePreempt relies on when it reads
            // the preempted task.
            ExecutePreempt(newTask);
        }

        /// <summary>
        /// 当前任务自然完成（非中断），弹出栈顶继续
        /// </summary>
        public void OnCurrentTaskFinished(KRTaskItem task)
        {
            // 被抢占后 current 已被替换，迟到的完成回调不属于当前任务，忽略
            if (task != _currentTask) {
                _logger.LogInformation("TaskStack: Ignoring stale completion callback from " + task.TaskId);
                return;
            }

            // The "unknown" fallback is reached only when both task and _currentTask are null; the
            // stack still advances in that case.
            var finishedId = _currentTask?.TaskId ?? "unknown";
            _currentTask = null;
            _logger.LogInformation($"TaskStack: Task {finishedId} finished, pending count: {_pendingStack.Count}");
            PopAndExecuteNext();
        }

        /// <summary>
        /// 当前任务被外部停止，弹出栈顶继续
        /// </summary>
        public void NotifyCurrentTaskStopped()
        {
            // Unlike OnCurrentTaskFinished there is no identity check, so whichever task is
            // current is treated as stopped. StopAction is not invoked, and the call does nothing
            // while idle.
            if (_currentTask != null) {
                _logger.LogInformation("TaskStack: Current task " + _currentTask.TaskId + " stopped externally");
                _currentTask = null;
                PopAndExecuteNext();
            }
        }

        /// <summary>
        /// 取消所有任务（清理状态，不触发新任务）
        /// </summary>
        public void CancelAll()
        {
            _logger.LogWarning($"TaskStack: CancelAll - current: {_currentTask?.TaskId ?? "none"}, pending: {_pendingStack.Count}, pendingConfirm: {_pendingConfirmTask?.TaskId ?? "none"}");
            // Only bookkeeping is reset; no StopAction runs for the current or stacked tasks. A
            // finish callback arriving later is ignored, because a non-null task never equals the
            // now-null current slot.
            _pendingConfirmTask = null;
            _currentTask = null;
            _pendingStack.Clear();
        }

        /// <summary>
        /// 获取当前正在执行的任务（供外部查询）
        /// </summary>
        public KRTaskItem GetCurrentTask()
        {
            return _currentTask;
        }

        /// <summary>
        /// 获取栈中待执行任务数（供外部查询）
        /// </summary>
        public int GetPendingCount()
        {
            return _pendingStack.Count;
        }

        /// <summary>
        /// 返回指定游戏中正被任一任务（current / 栈 / pendingConfirm）占用的 BundleName 集合。
        /// </summary>
        public HashSet<string> GetBusyBundleNames(string gameId)
        {
            // Ordinal comparison, so names that differ only in case are distinct. Example: current
            // g1/"a", stack g1/"b" and g2/"c", pending g1/null gives {"a","b"} for "g1".
            var set = new HashSet<string>(StringComparer.Ordinal);
            addIfMatch(_currentTask);
            addIfMatch(_pendingConfirmTask);
            foreach (var t in _pendingStack) addIfMatch(t);
            return set;

            void addIfMatch(KRTaskItem task)
            {
                if (task == null) return;
                if (task.GameId != gameId) return;
                if (string.IsNullOrEmpty(task.BundleName)) return;  // 主包任务不参与 bundle 级查重
                set.Add(task.BundleName);
            }
        }

        /// <summary>
        /// 判断是否有等待用户确认的抢占请求（弹窗中）
        /// </summary>
        public bool HasPendingConfirm() => _pendingConfirmTask != null;

        private void StartTask(KRTaskItem task)
        {
            _logger.LogInformation("TaskStack: StartTask " + task.TaskId);
            // Dirty and clean tasks share the same fallback; only the action passed in differs.
            LaunchWithFallback(task, task.ExecuteAction);
        }

        /// <summary>
        /// 任务启动兜底：若 action 抛异常，清掉 _currentTask 并继续出栈，避免 _currentTask 残留。
        /// </summary>
        private void LaunchWithFallback(KRTaskItem task, Action launch)
        {
            try {
                launch();
            } catch (Exception ex) {
                _logger.LogError("TaskStack: Launch " + task.TaskId + " threw, clear current and advance stack, ErrorMessage=" + ex.Message);
                // The identity check skips advancing when the action already changed the current
                // slot before throwing, for example by calling OnCurrentTaskFinished,
                // NotifyCurrentTaskStopped or SubmitTask synchronously.
                if (_currentTask == task) {
                    _currentTask = null;
                    // This can cascade: if the next popped task also throws, it is cleared in
                    // turn, until a launch succeeds or the stack is empty.
                    PopAndExecuteNext();
                }
            }
        }

        /// <summary>
        /// 执行抢占：中断当前任务并压栈，启动新任务
        /// </summary>
        private void ExecutePreempt(KRTaskItem newTask)
        {
            var preempted = _currentTask;
            _logger.LogInformation("TaskStack: Preempt " + preempted.TaskId + ", push to stack, start " + newTask.TaskId);

            // 先从栈中移除同 TaskId 的任务（避免重复）
            RemoveDuplicateInStack(newTask);

            // Stop runs before the push and before the new task starts. If StopAction throws, the
            // exception propagates, the preempted task stays current and unpushed, and the new
            // task does not start.
            preempted.StopAction();
            _pendingStack.Push(preempted);

            // 本次抢占仅对"同游戏、bundle 不同"的任务在恢复时标记 IsDirty。
            // 不同游戏的任务不标记。
            foreach (var item in _pendingStack) {
                // The whole stack is scanned, not only the task just pushed, so older same-game
                // entries with other bundles are marked too. Example: stack g1/a, g2/x preempted
                // by g1/b marks only g1/a.
                if (ShouldMarkDirtyBy(item, newTask)) {
                    item.MarkDirty();
                    _logger.LogInformation($"TaskStack: Mark {item.TaskId} dirty (preempted by same-game different-bundle {newTask.TaskId})");
                }
            }

            _currentTask = newTask;
            // The slot is set before launching so that a completion callback fired during the
            // launch matches it.
            StartTask(newTask);
        }

        /// <summary>
        /// 判定抢占者 preemptor 是否应标记 task 为 IsDirty。
        /// 仅当 task 与 preemptor 属于同一游戏、但 bundle 不同时返回 true。
        /// </summary>
        private static bool ShouldMarkDirtyBy(KRTaskItem task, KRTaskItem preemptor)
        {
            // Plain string inequality is used, so a null and an empty BundleName count as
            // different bundles here, although TaskId treats them alike. Same-game, same-bundle
            // entries stay clean.
            return task.GameId == preemptor.GameId
                && task.BundleName != preemptor.BundleName;
        }

        /// <summary>
        /// 从栈顶弹出任务并执行
        /// </summary>
        private void PopAndExecuteNext()
        {
            if (_pendingStack.Count > 0) {
                var next = _pendingStack.Pop();
                // Set before launching, so completion callbacks raised from inside the resumed or
                // restarted action match the identity check.
                _currentTask = next;

                // 若任务已被抢占标记为 dirty，通过 ResumeAction 重新检查后再执行
                if (next.IsDirty && next.ResumeAction != null) {
                    _logger.LogInformation($"TaskStack: Pop dirty task {next.TaskId}, resume via recheck, remaining: {_pendingStack.Count}");
                    LaunchWithFallback(next, next.ResumeAction);
                    return;
                }

                _logger.LogInformation($"TaskStack: Pop and start next task {next.TaskId}, remaining: {_pendingStack.Count}");
                StartTask(next);
            } else {
                _logger.LogInformation("TaskStack: No pending tasks, idle");
            }
        }

        /// <summary>
        /// 从栈中移除与新任务 TaskId 相同的条目，避免重复入栈
        /// </summary>
        private void RemoveDuplicateInStack(KRTaskItem newTask)
        {
            if (_pendingStack.Count == 0) {
                return;
            }

            // Stack<T> has no removal by value, so items are drained into tempStack and pushed
            // back. The two reversals keep the original order: top-to-bottom A, X, B with X
            // matching gives A, B.
            var tempStack = new Stack<KRTaskItem>();
            while (_pendingStack.Count > 0) {
                var item = _pendingStack.Pop();
                if (!item.IsSameTask(newTask)) {
                    tempStack.Push(item);
                } else {
                    _logger.LogDebug("TaskStack: Removed duplicate " + item.TaskId + " from pending stack");
                }
            }

            // 恢复原始顺序
            while (tempStack.Count > 0) {
                _pendingStack.Push(tempStack.Pop());
            }
        }
    }
}
