/*
 * Hosts the AI chat page: the view creates and owns an AIChatViewModel, binds to it, and forwards
 * keyboard, click and tutorial input into it. Each change to the message list queues a scroll to
 * the bottom, and the model name in the header is refreshed whenever the page appears. When the
 * view model asks for a choice, a modal window built in code is awaited, and the text of the
 * clicked option comes back as a string.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PelbeTro.Service.AI;
using PelbeTro.ViewModels;

namespace PelbeTro.Views
{
    public partial class AIChatView : UserControl, IAIChatPage
    {
        /// <summary>
        /// Created once in the constructor and shared by every handler below; it is also the
        /// DataContext that the XAML bindings read.
        /// </summary>
        private readonly AIChatViewModel _vm;

        public AIChatView()
        {
            InitializeComponent();
            // The view model must exist before it becomes the DataContext and before the callback
            // and collection handler are attached to it.
            _vm = new AIChatViewModel();
            DataContext = _vm;

            // AI 提议切换指令后弹出选择框
            _vm.RequestActionSheetFunc = ShowActionSheetAsync;

            // 监听消息集合变更，自动滚动到底部
            _vm.Messages.CollectionChanged += Messages_CollectionChanged;

            // 登录成员资格校验 + 历史恢复
            _ = _vm.OnPageAppearingAsync();
        }

        /// <summary>页面显示时调用（恢复 AI 对话时无 Loaded 事件）。</summary>
        public void OnPageAppearing()
        {
            // Both calls are fire-and-forget, so their work finishes after this method returns.
            _ = _vm.OnPageAppearingAsync();
            _ = RefreshModelNameAsync();
        }

        /// <summary>点击返回按钮：回到视频创作桌面。</summary>
        private void BackToStudio_Click(object sender, RoutedEventArgs e)
        {
            CreatVideoView.NotifyCreationChanged();
            MainWindow.Navigate("create");
        }

        /// <summary>
        /// Refreshes the service config, then reads the static CurrentModelName. A blank name or
        /// the "加载中..." placeholder is shown as "未配置（使用默认模型）". On an exception the header changes
        /// only while it still shows the placeholder, so a name set earlier stays.
        /// </summary>
        private async Task RefreshModelNameAsync()
        {
            try
            {
                var chatService = new AIChatService();
                await chatService.RefreshCurrentAiConfigAsync();
                var modelName = AIChatService.CurrentModelName;
                if (!string.IsNullOrWhiteSpace(modelName) && modelName != "加载中...")
                {
                    _vm.CurrentModelName = modelName;
                    return;
                }
                _vm.CurrentModelName = "未配置（使用默认模型）";
            }
            catch (Exception)
            {
                if (_vm.CurrentModelName == "加载中...")
                {
                    _vm.CurrentModelName = "未配置（使用默认模型）";
                }
            }
        }

        private void Messages_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // 延迟滚动：等 UI 渲染完消息气泡后再执行，确保滚动到真正的底部
            Dispatcher.BeginInvoke(new Action(() => ChatScroll.ScrollToEnd()));
        }

        /// <summary>
        /// A plain Enter is marked handled whether or not sending is allowed. Shift+Enter is not
        /// handled here, so the TextBox can take it as a new line.
        /// </summary>
        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter 发送（Shift+Enter 换行）
            if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                e.Handled = true;
                if (_vm.SendCommand.CanExecute(null))
                    _vm.SendCommand.Execute(null);
            }
        }

        /// <summary>点击指令行——切换到下一个指令。</summary>
        private void CommandChip_Click(object sender, MouseButtonEventArgs e)
        {
            if (_vm.SwitchActiveCommandCommand.CanExecute(null))
                _vm.SwitchActiveCommandCommand.Execute(null);
        }

        /// <summary>
        /// 新手教程步骤 1 示例：填入输入框并与「发送」按钮相同的落焦方式。
        /// </summary>
        public void FillInputFromTutorial(string text)
        {
            // The text goes through the view model's InputText so that it matches what SendCommand
            // will read. The caret then moves to the end of the box's text.
            _vm.InputText = text;
            InputBox.Focus();
            InputBox.CaretIndex = InputBox.Text.Length;
        }

        /// <summary>新手教程步骤 1：发送按钮提示，仅落焦不写入文本。</summary>
        public void FocusInputFromTutorial()
        {
            InputBox.Focus();
        }

        // ========== 弹窗（替代 WPF 的 MessageBox 菜单） ==========

        /// <summary>
        /// 展示一个底部操作菜单，返回用户选择的按钮文本，取消返回 "取消"。
        /// </summary>
        private async Task<string> ShowActionSheetAsync(string title, string? cancel, string? destruction, string[] buttons)
        {
            // Connects the button clicks inside the dialog to the awaited result.
            var tcs = new TaskCompletionSource<string>();

            // ShowDialog blocks inside this dispatcher callback until the window closes, so by the
            // time this await finishes, the result has already been set.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var win = new Window
                {
                    Title = title,
                    Width = 380,
                    SizeToContent = SizeToContent.Height,
                    WindowStyle = WindowStyle.SingleBorderWindow,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF222226")),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var stack = new StackPanel { Margin = new Thickness(14) };
                stack.Children.Add(new TextBlock
                {
                    Text = title,
                    FontSize = 13,
                    Foreground = Brushes.Gray,
                    Margin = new Thickness(4, 2, 0, 10)
                });

                foreach (var btn in buttons)
                {
                    var b = new Button
                    {
                        Content = btn,
                        Style = (Style)FindResource("BtnSecondary"),
                        Margin = new Thickness(0, 0, 0, 8),
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        Padding = new Thickness(0, 10, 0, 10)
                    };
                    // The result is set before Close. The Closed handler then calls TrySetResult
                    // again, which has no effect because the first result set wins; clicking an
                    // option labelled "A" returns "A".
                    b.Click += (_, _) => { tcs.TrySetResult(btn); win.Close(); };
                    stack.Children.Add(b);
                }

                var cancelBtn = new Button
                {
                    Content = cancel ?? "取消",
                    Style = (Style)FindResource("BtnSecondary"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(0, 10, 0, 10)
                };
                cancelBtn.Click += (_, _) => { tcs.TrySetResult(cancel ?? "取消"); win.Close(); };
                stack.Children.Add(cancelBtn);

                win.Content = stack;
                MainWindow.SetOwnerIfShown(win);
                // Only closing from the title bar reaches this path. With a null cancel, it
                // returns "" rather than the "取消" that the cancel button returns.
                win.Closed += (_, _) => tcs.TrySetResult(cancel ?? "");
                win.ShowDialog();
            });

            return await tcs.Task;
        }
    }
}
