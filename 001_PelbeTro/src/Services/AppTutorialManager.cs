/*
 * Tracks a step-by-step onboarding tutorial in a dedicated Preferences store, so its progress
 * survives restarts. After login, PromptAndStartIfNeededAsync asks the user whether to run it, on
 * first launch or when a deferred request is pending. SetUserTutorialChoice records the answer,
 * and MoveToStep (with NextStep computing the successor) or SkipTutorial move it forward. Every
 * write to CurrentStep persists the step and raises StepChanged, and reaching Completed also
 * stamps a completion time. Login state is inferred by looking for a user id in the stored login
 * JSON under several key shapes.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PelbeTro;
using PelbeTro.Models;

namespace PelbeTro.Services
{
    /// <summary>
    /// 新手 UI 控件闪烁教程服务
    /// 首次启动弹窗引导，用户选“是”开启闪烁提示，选“否”或完成最后一步自动关闭
    /// 全程使用 Preferences 持久化存储
    /// </summary>
    public static class AppTutorialManager
    {
        /// <summary>
        /// All tutorial keys live in this named store, separate from the default store that holds
        /// UserLoginInfo.
        /// </summary>
        private const string STORE_NAME = "app_tutorial_state";
        private const string KEY_TUTORIAL_DECIDED = "APP_TUTORIAL_USER_DECIDED";
        private const string KEY_TUTORIAL_ENABLED = "APP_TUTORIAL_IS_ENABLED";
        private const string KEY_TUTORIAL_CURRENT_STEP = "APP_TUTORIAL_STEP";
        private const string KEY_TUTORIAL_COMPLETED_AT = "APP_TUTORIAL_COMPLETED_AT";
        /// <summary>
        /// Set when the prompt was due but no user was logged in, and cleared once a prompt has
        /// been handled.
        /// </summary>
        private const string KEY_TUTORIAL_PENDING = "APP_TUTORIAL_PENDING";

        // 提供给 UI 监听步骤变化的事件
        public static event Action<TutorialStep>? StepChanged;

        // 进度被取消事件
        public static event Action? TutorialCancelled;

        #region Preferences 存储工具方法
        private static bool Get(string key, bool def) => Preferences.Get(key, def, STORE_NAME);
        private static int Get(string key, int def) => Preferences.Get(key, def, STORE_NAME);
        private static string Get(string key, string def) => Preferences.Get(key, def, STORE_NAME);
        private static void Set(string key, bool value) => Preferences.Set(key, value, STORE_NAME);
        private static void Set(string key, int value) => Preferences.Set(key, value, STORE_NAME);
        private static void Set(string key, string value) => Preferences.Set(key, value, STORE_NAME);
        #endregion

        #region 公开属性
        // 是否为第一次启动
        public static bool IsFirstLaunch => !Get(KEY_TUTORIAL_DECIDED, false);

        /// <summary>当前是否处于【已登录】状态</summary>
        public static bool IsUserLoggedIn
        {
            get
            {
                try
                {
                    var loginJson = Preferences.Get("UserLoginInfo", null);
                    if (string.IsNullOrWhiteSpace(loginJson))
                        return false;

                    var json = Newtonsoft.Json.Linq.JObject.Parse(loginJson);
                    // Tries each path in order and keeps the first one that resolves. For example,
                    // JSON that only has user.userId is found on the sixth path.
                    var uid = json.SelectToken("userId")?.ToString()
                        ?? json.SelectToken("UserId")?.ToString()
                        ?? json.SelectToken("id")?.ToString()
                        ?? json.SelectToken("Id")?.ToString()
                        ?? json.SelectToken("data.userId")?.ToString()
                        ?? json.SelectToken("user.userId")?.ToString()
                        ?? json.SelectToken("UserInfo.uid")?.ToString()
                        ?? json.SelectToken("userInfo.uid")?.ToString();

                    return !string.IsNullOrWhiteSpace(uid);
                }
                catch { return false; }
            }
        }

        // 未登录时标记为「待评估，登录后再弹教程」
        public static void MarkTutorialPending() => Set(KEY_TUTORIAL_PENDING, true);

        // 是否有待弹出的教程请求
        public static bool HasPendingTutorial => Get(KEY_TUTORIAL_PENDING, false) && !IsTutorialActive;

        // 新手教程是否正在进行
        public static bool IsTutorialActive => Get(KEY_TUTORIAL_ENABLED, false) && CurrentStep != TutorialStep.Step0_NotAsked && CurrentStep != TutorialStep.Completed;

        // 是否属于聊天页
        public static bool IsChatPageStep(TutorialStep step)
        {
            // Steps 2 to 5 form the chat-page group. Together with IsCreatePageStep this covers
            // steps 1 to 7.
            return step == TutorialStep.Step2_IntroPlusMenu ||
                   step == TutorialStep.Step3_FillSampleQuestion ||
                   step == TutorialStep.Step4_ClickSend ||
                   step == TutorialStep.Step5_ClickImport;
        }

        // 是否属于数据可视化创建页
        public static bool IsCreatePageStep(TutorialStep step)
        {
            // Step 1 belongs to the create page along with steps 6 and 7, so the flow starts on
            // that page, moves to chat for steps 2 to 5, and then comes back.
            return step == TutorialStep.Step1_ClickAIChat ||
                   step == TutorialStep.Step6_IntroEditTools ||
                   step == TutorialStep.Step7_ClickGenerate;
        }

        // 步骤推进配置
        public static TutorialStep NextStep(TutorialStep current)
        {
            // Only computes the successor and stores nothing. Step7, and any other value including
            // Step0_NotAsked and Completed, maps to Completed.
            return current switch
            {
                TutorialStep.Step1_ClickAIChat => TutorialStep.Step2_IntroPlusMenu,
                TutorialStep.Step2_IntroPlusMenu => TutorialStep.Step3_FillSampleQuestion,
                TutorialStep.Step3_FillSampleQuestion => TutorialStep.Step4_ClickSend,
                TutorialStep.Step4_ClickSend => TutorialStep.Step5_ClickImport,
                TutorialStep.Step5_ClickImport => TutorialStep.Step6_IntroEditTools,
                TutorialStep.Step6_IntroEditTools => TutorialStep.Step7_ClickGenerate,
                TutorialStep.Step7_ClickGenerate => TutorialStep.Completed,
                _ => TutorialStep.Completed
            };
        }

        // 当前引导进行到的步骤
        public static TutorialStep CurrentStep
        {
            get
            {
                // An unset value reads as Step0_NotAsked. A stored number outside the enum reads
                // as Completed, which ends the tutorial instead of throwing.
                var v = Get(KEY_TUTORIAL_CURRENT_STEP, (int)TutorialStep.Step0_NotAsked);
                if (!Enum.IsDefined(typeof(TutorialStep), v))
                    return TutorialStep.Completed;
                return (TutorialStep)v;
            }
            private set
            {
                // The step is saved before StepChanged fires, so handlers that read CurrentStep
                // see the new value.
                Set(KEY_TUTORIAL_CURRENT_STEP, (int)value);
                if (value == TutorialStep.Completed)
                    Set(KEY_TUTORIAL_COMPLETED_AT, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                StepChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Empty until the tutorial first reaches Completed. After that it holds the local time in
        /// yyyy-MM-dd HH:mm:ss format.
        /// </summary>
        public static string CompletedAt => Get(KEY_TUTORIAL_COMPLETED_AT, string.Empty);
        #endregion

        #region 核心控制方法
        /// <summary>初始化教程状态</summary>
        public static void SetUserTutorialChoice(bool needTutorial)
        {
            // Marking the choice as decided makes IsFirstLaunch false on later launches.
            Set(KEY_TUTORIAL_DECIDED, true);
            Set(KEY_TUTORIAL_ENABLED, needTutorial);

            // Declining jumps straight to Completed, which still stamps CompletedAt and raises
            // StepChanged.
            if (needTutorial)
                CurrentStep = TutorialStep.Step1_ClickAIChat;
            else
                CurrentStep = TutorialStep.Completed;
        }

        /// <summary>从头开始新手教程</summary>
        public static void RestartTutorial()
        {
            Set(KEY_TUTORIAL_DECIDED, true);
            Set(KEY_TUTORIAL_ENABLED, true);
            // Starts again from step 1 regardless of any earlier skip or completion.
            CurrentStep = TutorialStep.Step1_ClickAIChat;
        }

        /// <summary>步骤推进</summary>
        public static void MoveToStep(TutorialStep nextStep)
        {
            // Ignored once the tutorial is disabled, so step calls that arrive after a skip cannot
            // revive it.
            if (!Get(KEY_TUTORIAL_ENABLED, false)) return;
            CurrentStep = nextStep;
        }

        /// <summary>跳过/关闭教程</summary>
        public static void SkipTutorial()
        {
            // Disabling first means StepChanged handlers for Completed already see
            // IsTutorialActive as false. TutorialCancelled fires afterwards.
            Set(KEY_TUTORIAL_ENABLED, false);
            CurrentStep = TutorialStep.Completed;
            TutorialCancelled?.Invoke();
        }

        /// <summary>登录成功后调用：若存在待教程请求，只有登录成功后，教程弹窗才正式弹出</summary>
        public static async System.Threading.Tasks.Task<bool> PromptAndStartIfNeededAsync()
        {
            try
            {
                // Continues only on first launch or when an earlier attempt was deferred.
                if (!IsFirstLaunch && !HasPendingTutorial) return false;
                if (!IsUserLoggedIn)
                {
                    // Defers the prompt: a later call made after login passes the pending check
                    // and shows it.
                    MarkTutorialPending();
                    return false;
                }

                // Stays false when no page is available to show the dialog, which records the user
                // as having declined.
                bool need = false;

                await System.Threading.Tasks.Task.Run(async () =>
                {
                    var currentPage = Shell.Current?.CurrentPage ?? Application.Current?.MainPage;
                    if (currentPage is not null)
                    {
                        need = await currentPage.DisplayAlert(
                            "新手教程",
                            "检测到你第一次使用，是否开启新手教程？\n\n教程将带你从「AI 数据」到「一键生成视频」，做出你的第一条基础数据短视频。",
                            "开启教程",
                            "暂不需要");
                    }
                });

                // Records the choice and then clears the pending flag, whether or not a dialog was
                // actually shown.
                SetUserTutorialChoice(need);
                Set(KEY_TUTORIAL_PENDING, false);

                if (need)
                {
                    // Navigates on the main thread. A navigation failure is swallowed, and the
                    // method still returns true.
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        try
                        {
                            await Shell.Current.GoToAsync("//creat");
                        }
                        catch (Exception ex)
                        {
                        }
                    });
                }

                // True means the prompt was handled and the choice stored, not that the user
                // accepted.
                return true;
            }
            catch (Exception ex)
            {
                // Any unexpected exception gives false, the same result as a skipped prompt.
                return false;
            }
        }
        #endregion
    }
}
