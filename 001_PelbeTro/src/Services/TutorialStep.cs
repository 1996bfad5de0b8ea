/*
 * Numbers the first-use tutorial steps. The values do not follow step order, so a numeric
 * comparison gives the wrong sequence: Step5_ClickImport is 3 while Step3_FillSampleQuestion is 6.
 */
namespace PelbeTro.Services;

/// <summary>
/// 新手引导步骤枚举。
/// Step3 / Step4 是在单选目标后先收针一瞬间再显示的"手化过渡"。
/// </summary>
public enum TutorialStep
{
    /// <summary>
    /// None is 0, the default before any step starts.
    /// </summary>
    None = 0,

    /// <summary>尚未询问用户是否开启教程：未存过步骤时的默认值，与 None 同为 0</summary>
    Step0_NotAsked = None,

    /// <summary>第 1 步：点击聊天输入框旁的 AI 按钮，转入纯 AI 对话摩擦试作</summary>
    Step1_ClickAIChat = 1,

    /// <summary>第 2 步：浮层引导加号菜单等培训目标；加号菜单栏必须已显示</summary>
    Step2_IntroPlusMenu = 2,

    /// <summary>第 3 步：转灌示例话题：将示例文字填入输入框，让用户法把示例话是填入输入框</summary>
    Step3_FillSampleQuestion = 6,

    /// <summary>第 4 步：点击发送按钮，将用户输入发送（学习流程：发送消息）</summary>
    Step4_ClickSend = 7,

    /// <summary>第 5 步：打开输入栏的导入菜单，转入转文件步骤</summary>
    Step5_ClickImport = 3,

    /// <summary>第 6 步：引导了解转文件 → 转视频的工具入口</summary>
    Step6_IntroEditTools = 8,

    /// <summary>第 7 步：模拟生成视频，完成任务闭环</summary>
    Step7_ClickGenerate = 4,

    /// <summary>
    /// Completed is 5, below Step3 and Step4 by value.
    /// </summary>
    Completed = 5
}
