/*
 * Base class for pausable, cancellable update tasks. Run reopens the pause gate, creates a fresh
 * cancellation source and calls the subclass's RunImpl synchronously. Pause, Resume and Stop act
 * on that shared gate and token, which RunImpl implementations wait on and poll. Subclasses report
 * progress through OnTaskProgressChanged.
 */
using System;
using System.Threading;
using MineVan.KRComponentUpdate.KRCommon;
using MineVan.KRComponentUpdate.KREventArgs;

namespace MineVan.KRComponentUpdate.KRTask
{
    abstract class KRTaskBase
    {
        /// <summary>
        /// 进度改变事件处理。
        /// <br />在调用 <see cref="KRTaskBase.Run" /> 后由任务自身触发，即让操作的进度改变后触发该事件。
        /// </summary>
        public event EventHandler<KRProgressChangedEventArgs> ProgressHandler;
        public KRTaskType Type { get; private set; }
        public KRResult Result { get; internal set; }
        protected CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Starts signalled, so work proceeds until Pause resets it.
        /// </summary>
        protected ManualResetEvent _pauseEvent = new ManualResetEvent(true);

        public KRTaskBase(KRTaskType type)
        {
            Type = type;
        }

        /// <summary>
        /// 开始执行任务
        /// </summary>
        public KRResult Run()
        {
            // 防止外部状态移除继续调用
            _pauseEvent.Set();
            // Each Run replaces the source, so a Stop called before Run has no lasting effect.
            _cancellationTokenSource = new CancellationTokenSource();
            return RunImpl();
        }

        /// <summary>
        /// 取消操作
        /// </summary>
        public virtual void Stop()
        {
            _cancellationTokenSource?.Cancel();
            // Opening the gate after cancelling wakes a task blocked on it, so the task can see
            // the cancellation and return.
            Resume();
        }

        /// <summary>
        /// 暂停任务
        /// </summary>
        public void Pause()
        {
            _pauseEvent.Reset();
        }

        /// <summary>
        /// 继续任务
        /// </summary>
        public void Resume()
        {
            _pauseEvent.Set();
        }

        protected void OnTaskProgressChanged(object sender, KRProgressChangedEventArgs e)
        {
            // The sender passed to listeners is always this task, whatever sender the subclass
            // supplies.
            ProgressHandler?.Invoke(this, e);
        }

        protected abstract KRResult RunImpl();
    }
}
