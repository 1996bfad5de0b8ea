/*
 * Coordinates pause, resume and cancel between the UI and a render thread through shared
 * Appsetting flags and one replaceable ManualResetEventSlim that the render loop waits on. A run
 * calls BeginNewSession first, the controls may then be called from any thread, and EndSession
 * runs when rendering finishes.
 */
using System.Threading;

namespace PelbeTro.Service.VideoRender
{
    /// <summary>
    /// 生成流程控制中枢：暂停 / 继续 / 终止，以及会话生命周期管理。
    /// <see cref="PauseGate"/> 是一个 set=运行 / reset=暂停 的屏障。
    /// </summary>
    public static class GenerationControlHub
    {
        private static readonly object _sync = new object();
        private static ManualResetEventSlim _pauseGate = new ManualResetEventSlim(initialState: true);

        /// <summary>暂停屏障。渲染线程应定期调用 <c>PauseGate.Wait()</c>。</summary>
        public static ManualResetEventSlim PauseGate
        {
            // The lock only guards the swap in BeginNewSession; Pause, Resume and the others act
            // on whichever gate is current when they read it.
            get { lock (_sync) return _pauseGate; }
        }

        public static bool IsPaused => !PauseGate.IsSet;

        /// <summary>
        /// 在每次开始新一次生成时调用：清掉之前会话残留的终止/暂停标志。
        ///
        /// 旧实例不 Dispose（可能正被 Wait 中），而是先 Set 放行，
        /// 再创建新实例。
        /// </summary>
        public static void BeginNewSession()
        {
            Appsetting.IsCanncelGenerateVideo = false;
            Appsetting.IsVideoRenderPaused = false;
            lock (_sync)
            {
                // Releasing the old gate before replacing it lets a thread still blocked on it
                // continue, instead of waiting on an instance nothing will signal again.
                try { _pauseGate.Set(); } catch { /* 旧实例可能已被处理 */ }
                _pauseGate = new ManualResetEventSlim(initialState: true);
            }
        }

        /// <summary>请求暂停。</summary>
        public static void Pause()
        {
            Appsetting.IsVideoRenderPaused = true;
            // Exceptions from Reset and Set are swallowed here and below, so a control call never
            // throws back to its caller.
            try { PauseGate.Reset(); } catch { }
        }

        /// <summary>取消暂停，让渲染线程继续执行。</summary>
        public static void Resume()
        {
            Appsetting.IsVideoRenderPaused = false;
            try { PauseGate.Set(); } catch { }
        }

        /// <summary>请求终止：设置取消标志并放行暂停屏障。</summary>
        public static void Terminate()
        {
            Appsetting.IsCanncelGenerateVideo = true;
            Appsetting.IsVideoRenderPaused = false; // 同时复位，防止悬空暂停
            try { PauseGate.Set(); } catch { } // 唤醒任何卡在 Wait 中的线程
        }

        /// <summary>保持当前会话标志不变，但把暂停门放行（避免阻塞未来的会话）。</summary>
        public static void EndSession()
        {
            // Unlike Terminate, this leaves the cancel flag as it is.
            Appsetting.IsVideoRenderPaused = false;
            try { PauseGate.Set(); } catch { }
        }
    }
}
