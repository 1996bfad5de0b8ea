/*
 * Maps the mobile framework's device, storage, threading, graphics, page, command and service APIs
 * onto desktop equivalents, so shared presentation code compiles and runs under WPF. Persistent
 * data lives under the user's ApplicationData folder in a PelbeTro subfolder: secure values in a
 * DPAPI-encrypted JSON file, preferences in a plain JSON file, and app files in a Data folder.
 * Pages, navigation and dialogs hold no UI state of their own and forward every call to
 * PelbeTro.Core.DesktopUi. Most wrappers swallow exceptions, so failures show up as defaults or
 * no-ops rather than as thrown errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Microsoft.Maui.Controls;

// ═══════════════════════════════════════════════════════════
//  MAUI 兼容层 · Legacy Compatibility Layer
//  将 MAUI 的 Microsoft.Maui.* API 映射为 WPF/Desktop 等价实现
//  让 Presentation/* 代码不用改就能编译运行于桌面
// ═══════════════════════════════════════════════════════════

namespace Microsoft.Maui.Essentials {
    /// <summary>MAUI DeviceInfo → 桌面环境返回桌面值</summary>
    public static class DeviceInfo {
        /// <summary>
        /// Every property returns a fixed desktop value or reads Environment, so callers that
        /// branch on platform or idiom always take their desktop or Windows path.
        /// </summary>
        public static string Model          => "Windows Desktop";
        /// <summary>
        /// Manufacturer holds the machine's network name, not a hardware vendor.
        /// </summary>
        public static string Manufacturer   => System.Environment.MachineName;
        public static string Platform       => "Windows";
        public static string Idiom          => "Desktop";
        public static string VersionString  => System.Environment.OSVersion.Version.ToString();
        public static string DeviceType     => "Desktop";
    }

    /// <summary>MAUI SecureStorage → Windows 用 ProtectedData + JSON 文件存储</summary>
    public static class SecureStorage {
        /// <summary>
        /// The whole secure store is one file that holds every key, so each get, set or remove
        /// reads and decrypts the entire file.
        /// </summary>
        private static readonly string FilePath =
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                         "PelbeTro", "secure.dat");

        /// <summary>
        /// Returns an empty dictionary when the file is missing or holds JSON null, and null when it
        /// cannot be read, decrypted or parsed, so a set or remove never overwrites a store it could
        /// not read.
        /// </summary>
        private static Dictionary<string, string>? Load() {
            try {
                if (File.Exists(FilePath)) {
                    byte[] encrypted = File.ReadAllBytes(FilePath);
                    // CurrentUser scope means only the same Windows user account can decrypt the
                    // file; under another account the unprotect call throws and Load returns an
                    // empty store.
                    byte[] plain = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(plain)) ?? new();
                }
            } catch { return null; }
            return new();
        }

        /// <summary>
        /// Serializes the whole dictionary, encrypts it and overwrites the file; any error is
        /// swallowed, so the public methods report completion even when nothing was written.
        /// </summary>
        private static void Save(Dictionary<string, string> data) {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                string json = JsonConvert.SerializeObject(data);
                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(FilePath, encrypted);
            } catch { }
        }

        /// <summary>
        /// Completes synchronously; a missing key gives a null result rather than an exception.
        /// </summary>
        public static Task<string?> GetAsync(string key) {
            lock (FilePath) {
                var d = Load();
                return Task.FromResult(d != null && d.TryGetValue(key, out var v) ? v : null as string);
            }
        }

        /// <summary>
        /// Read-modify-write under the lock, so two concurrent SetAsync calls in this process
        /// cannot overwrite each other's keys. Setting an existing key replaces its value.
        /// </summary>
        public static Task SetAsync(string key, string value) {
            lock (FilePath) {
                var d = Load();
                if (d == null) return Task.CompletedTask;
                d[key] = value;
                Save(d);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Removing a key that is absent still rewrites the file with unchanged contents.
        /// </summary>
        public static Task RemoveAsync(string key) {
            lock (FilePath) {
                var d = Load();
                if (d == null) return Task.CompletedTask;
                d.Remove(key);
                Save(d);
                return Task.CompletedTask;
            }
        }
    }
}

namespace Microsoft.Maui.ApplicationModel {
    /// <summary>MAUI MainThread → WPF Dispatcher.Invoke / BeginInvoke</summary>
    public static class MainThread {
        /// <summary>
        /// Reports true when there is no WPF Application or dispatcher, or when the check throws,
        /// so callers outside a running WPF app treat the current thread as the UI thread.
        /// </summary>
        public static bool IsMainThread {
            get {
                try {
                    return OnDispatcherThread();
                } catch { return true; }
            }
        }

        // WPF types are touched only inside these two methods, so when the WPF assemblies can't
        // be loaded (off Windows) the load error is raised inside the callers' try blocks.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool OnDispatcherThread() {
            var app = System.Windows.Application.Current;
            if (app?.Dispatcher == null) return true;
            return app.Dispatcher.CheckAccess();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunOrQueue(Action action) {
            // Without a WPF Application this falls back to the calling thread's own
            // dispatcher, whose CheckAccess is true, so the action runs inline on the calling
            // thread.
            var disp = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            if (disp.CheckAccess())
                action();
            else
                disp.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// Runs the action inline when already on the dispatcher thread; otherwise it queues it at
        /// Normal priority and returns without waiting.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) {
            try {
                // If dispatching throws, the catch runs the action directly on the calling thread,
                // so the action still executes, only possibly off the UI thread.
                RunOrQueue(action);
            } catch { action(); }
        }

        /// <summary>
        /// The returned task completes once the action has run, inline or queued, and carries its
        /// exception.
        /// </summary>
        public static Task InvokeOnMainThreadAsync(Action action) {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() => { try { action(); done.SetResult(); } catch (Exception ex) { done.SetException(ex); } });
            return done.Task;
        }

        /// <summary>
        /// Waits until the delegate has run, inline or queued, then for the task func returned;
        /// exceptions thrown synchronously by func are swallowed and leave no task to wait for.
        /// </summary>
        public static async Task InvokeOnMainThreadAsync(Func<Task> func) {
            var started = new TaskCompletionSource<Task?>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() => { Task? task = null; try { task = func(); } catch { } started.SetResult(task); });
            var task = await started.Task;
            if (task != null) await task;
        }
    }
}

namespace Microsoft.Maui.Storage {
    /// <summary>MAUI Preferences → Windows 用 JSON 文件键值对</summary>
    public static class Preferences {
        /// <summary>
        /// Guards only the lazy first load of the store.
        /// </summary>
        private static readonly object _gate = new();
        private static readonly string StorePath = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "PelbeTro", "preferences.json");

        /// <summary>
        /// Null until the first Store access, after which it holds every preference in memory; all
        /// reads are served from here and the file is only written back.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<string, string>? _store;
        private static System.Collections.Concurrent.ConcurrentDictionary<string, string> Store {
            get {
                // Double-checked: the unlocked read keeps later accesses cheap, and the second
                // check inside the lock stops two threads from both loading the file.
                if (_store != null) return _store;
                lock (_gate) {
                    if (_store != null) return _store;
                    try {
                        // A missing, unreadable or JSON-null file yields an empty store instead of
                        // an exception.
                        if (File.Exists(StorePath))
                            _store = JsonConvert.DeserializeObject<System.Collections.Concurrent.ConcurrentDictionary<string, string>>(
                                File.ReadAllText(StorePath)) ?? new();
                        else
                            _store = new();
                    } catch { _store = new(); }
                    return _store;
                }
            }
        }

        /// <summary>
        /// Writes to a .tmp file and then moves it over the real file with overwrite, so the old
        /// file is replaced in one step rather than rewritten in place.
        /// </summary>
        private static void Persist() {
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                string tmp = StorePath + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(_store, Formatting.Indented));
                File.Move(tmp, StorePath, overwrite: true);
            } catch { }
        }

        /// <summary>
        /// The first call to any member here triggers the file load through Store.
        /// </summary>
        public static bool ContainsKey(string key) => Store.ContainsKey(key);

        /// <summary>
        /// sharedName is accepted but not used; every value shares one file. A stored null also
        /// yields defaultValue.
        /// </summary>
        public static string? Get(string key, string? defaultValue, string? sharedName = null)
            => Store.TryGetValue(key, out var v) ? v ?? defaultValue : defaultValue;

        /// <summary>
        /// Typed getters pass their default in as a string and parse the result: a stored "yes"
        /// fails bool.TryParse, so defaultValue is returned.
        /// </summary>
        public static bool Get(string key, bool defaultValue, string? sharedName = null) {
            string? v = Get(key, defaultValue ? "true" : "false");
            return bool.TryParse(v, out var r) ? r : defaultValue;
        }

        /// <summary>
        /// Example: a stored "12.5" fails int.TryParse and gives defaultValue, while a stored "42"
        /// gives 42.
        /// </summary>
        public static int Get(string key, int defaultValue, string? sharedName = null) {
            string? v = Get(key, defaultValue.ToString());
            return int.TryParse(v, out var r) ? r : defaultValue;
        }

        public static long Get(string key, long defaultValue, string? sharedName = null) {
            string? v = Get(key, defaultValue.ToString());
            return long.TryParse(v, out var r) ? r : defaultValue;
        }

        /// <summary>
        /// Parsing uses the current culture, the same one the matching Set uses when formatting.
        /// </summary>
        public static double Get(string key, double defaultValue) {
            string? v = Get(key, defaultValue.ToString());
            return double.TryParse(v, out var r) ? r : defaultValue;
        }

        public static float Get(string key, float defaultValue) {
            string? v = Get(key, defaultValue.ToString());
            return float.TryParse(v, out var r) ? r : defaultValue;
        }

        /// <summary>
        /// The default is formatted with the round-trip "O" pattern, matching how Set stores dates.
        /// </summary>
        public static DateTime Get(string key, DateTime defaultValue) {
            string? v = Get(key, defaultValue.ToString("O"));
            return DateTime.TryParse(v, out var r) ? r : defaultValue;
        }

        /// <summary>
        /// Passing null removes the key, so a stored value is never null. Every Set rewrites the
        /// whole file.
        /// </summary>
        public static void Set(string key, string? value, string? sharedName = null) {
            if (value == null) { Remove(key); return; }
            Store[key] = value;
            Persist();
        }

        /// <summary>
        /// Stored as lowercase "true"/"false", which bool.TryParse reads back.
        /// </summary>
        public static void Set(string key, bool value, string? sharedName = null)
            => Set(key, value ? "true" : "false");

        public static void Set(string key, int value, string? sharedName = null)
            => Set(key, value.ToString());

        public static void Set(string key, long value)
            => Set(key, value.ToString());

        public static void Set(string key, double value)
            => Set(key, value.ToString());

        public static void Set(string key, float value)
            => Set(key, value.ToString());

        /// <summary>
        /// "O" keeps ticks and the Kind information so a later Get parses back the same instant.
        /// </summary>
        public static void Set(string key, DateTime value)
            => Set(key, value.ToString("O"));

        /// <summary>
        /// Removing an absent key still rewrites the file.
        /// </summary>
        public static void Remove(string key) {
            Store.TryRemove(key, out _);
            Persist();
        }

        public static void Clear() {
            Store.Clear();
            Persist();
        }
    }

    /// <summary>MAUI FileSystem → WPF 自定义目录约定</summary>
    public static class FileSystem {
        /// <summary>
        /// Path is rebuilt on each access; nothing creates it until EnsureDirectories is called.
        /// </summary>
        public static string AppDataDirectory =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                         "PelbeTro", "Data");

        public static string CacheDirectory =>
            Path.Combine(AppDataDirectory, "cache");

        /// <summary>
        /// Only joins filename onto the data folder; it neither creates nor checks the file.
        /// </summary>
        public static string AppDataFile(string filename) =>
            Path.Combine(AppDataDirectory, filename);

        /// <summary>
        /// CreateDirectory does nothing when the folder exists, so this can be called repeatedly;
        /// the data folder is created first because the cache folder lies inside it.
        /// </summary>
        public static void EnsureDirectories() {
            Directory.CreateDirectory(AppDataDirectory);
            Directory.CreateDirectory(CacheDirectory);
        }
    }
}

namespace Microsoft.Maui.Graphics {
    /// <summary>MAUI Colors 常用值</summary>
    public static class Colors {
        /// <summary>
        /// Each access builds a new Color; since Color has no value equality, two reads of White
        /// are different objects.
        /// </summary>
        public static Color White      => new(1f, 1f, 1f);
        public static Color Black      => new(0f, 0f, 0f);
        public static Color Red        => new(1f, 0f, 0f);
        public static Color Green      => new(0f, 0.5f, 0f);
        public static Color Blue       => new(0f, 0f, 1f);
        public static Color Transparent=> new(0f, 0f, 0f, 0f);
        public static Color Gray       => new(0.5f, 0.5f, 0.5f);
        public static Color Orange     => new(1f, 0.65f, 0f);
        public static Color Yellow     => new(1f, 0.92f, 0.23f);
    }

    /// <summary>MAUI Color 类</summary>
    public class Color {
        public float Red   { get; }
        public float Green { get; }
        public float Blue  { get; }
        public float Alpha { get; }

        /// <summary>
        /// Every channel is clamped, so new Color(1.2f, -0.3f, 0.5f) stores 1, 0, 0.5 with Alpha 1.
        /// </summary>
        public Color(float red, float green, float blue, float alpha = 1f) {
            Red = Clamp01(red); Green = Clamp01(green);
            Blue = Clamp01(blue); Alpha = Clamp01(alpha);
        }
        private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;

        /// <summary>
        /// Accepts only 6 or 8 hex digits after stripping leading '#'; any other length or a bad
        /// digit returns opaque black instead of throwing.
        /// </summary>
        public static Color FromHex(string hex) {
            // 支持 "#RRGGBB", "#AARRGGBB"
            try {
                string h = hex.TrimStart('#');
                if (h.Length == 6) {
                    byte r = Convert.ToByte(h[..2], 16), g = Convert.ToByte(h[2..4], 16), b = Convert.ToByte(h[4..], 16);
                    return new Color(r / 255f, g / 255f, b / 255f, 1f);
                }
                // In the 8-digit form alpha comes first: "#80FF0000" gives a=128, r=255, g=0, b=0,
                // so Alpha is 128/255, about 0.502.
                if (h.Length == 8) {
                    byte a = Convert.ToByte(h[..2], 16), r = Convert.ToByte(h[2..4], 16);
                    byte g = Convert.ToByte(h[4..6], 16), b = Convert.ToByte(h[6..], 16);
                    return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                }
            } catch { }
            // Reached for wrong lengths, invalid digits or a null string, since the null
            // dereference is caught as well.
            return new Color(0f, 0f, 0f, 1f);
        }

        public static Color FromRgb(float r, float g, float b)
            => new(r, g, b);

        /// <summary>
        /// Integer channels are divided by 255 and then clamped, so FromRgb(300, 128, 0) gives Red
        /// 1 and Green about 0.502.
        /// </summary>
        public static Color FromRgb(int r, int g, int b)
            => new(r / 255f, g / 255f, b / 255f);

        public static Color FromArgb(int a, int r, int g, int b)
            => new(r / 255f, g / 255f, b / 255f, a / 255f);

        public static Color FromArgb(float a, float r, float g, float b)
            => new(r, g, b, a);

        /// <summary>
        /// Same parser as FromHex, so the argument may be "#RRGGBB" or "#AARRGGBB".
        /// </summary>
        public static Color FromArgb(string hex) => FromHex(hex);

        /// <summary>从 AARRGGBB 整数构造颜色</summary>
        public static Color FromArgb(int packed) {
            // Takes the top byte as alpha: 0x7F102030 unpacks to a=127, r=16, g=32, b=48. Masking
            // with 0xFF keeps the sign bit of negative values out of the result.
            byte a = (byte)((packed >> 24) & 0xFF);
            byte r = (byte)((packed >> 16) & 0xFF);
            byte g = (byte)((packed >> 8) & 0xFF);
            byte b = (byte)(packed & 0xFF);
            return new Color(r / 255f, g / 255f, b / 255f, a / 255f);
        }

        /// <summary>获取 0-255 整数通道值</summary>
        public int GetByteRed()   => (byte)Math.Round(Red * 255);
        /// <summary>
        /// Math.Round uses banker's rounding: Red 0.5 gives 127.5, which rounds to 128.
        /// </summary>
        public int GetByteGreen() => (byte)Math.Round(Green * 255);
        public int GetByteBlue()  => (byte)Math.Round(Blue * 255);
        public int GetByteAlpha() => (byte)Math.Round(Alpha * 255);

        /// <summary>创建带新透明度的颜色副本</summary>
        public Color WithAlpha(float alpha) => new(Red, Green, Blue, alpha);

        /// <summary>转换为十六进制字符串 "#RRGGBB"</summary>
        public string ToHex() {
            // Alpha is dropped, so a colour from "#80FF0000" formats as "#FF0000" and round-trips
            // as opaque.
            byte r = (byte)Math.Round(Red * 255);
            byte g = (byte)Math.Round(Green * 255);
            byte b = (byte)Math.Round(Blue * 255);
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>十六进制表示</summary>
        public override string ToString() => ToHex();

        /// <summary>静态解析方法</summary>
        public static Color Parse(string value) => FromHex(value);

        /// <summary>从字符串隐式转换</summary>
        public static implicit operator Color(string hex) => Color.FromHex(hex);
    }
}

namespace Microsoft.Maui.Controls {
    /// <summary>MAUI Page → WPF 等效页面占位 + 对话框</summary>
    public class Page {
        /// <summary>
        /// Plain auto-property with no change notification; pages bind through whatever reads it
        /// later.
        /// </summary>
        public object?     BindingContext { get; set; }
        /// <summary>
        /// Uses the runtime type's name, so each Page subclass yields its own class name as its
        /// key.
        /// </summary>
        public string      DesktopViewKey => GetType().Name;

        /// <summary>模拟 MAUI 的 INavigation（转发到桌面页面栈管理）</summary>
        public INavigation Navigation => new PageNavigation(this);

        /// <summary>模拟 MAUI 对话框（转发到 DesktopUi）</summary>
        public Task<bool> DisplayAlert(string? title, string message, string cancel)
            => PelbeTro.Core.DesktopUi.DisplayAlertAsync(title, message);

        /// <summary>模拟 MAUI 的确认对话框（两个按钮）</summary>
        public Task<bool> DisplayAlert(string? title, string message, string accept, string cancel)
            => PelbeTro.Core.DesktopUi.DisplayConfirmAsync(title, message);

        /// <summary>显示 Toast（转发到 DesktopUi）</summary>
        public void Toast(string message)
            => PelbeTro.Core.DesktopUi.Toast(message);
    }

    /// <summary>MAUI INavigation 兼容层 · 转发到桌面 DesktopUi</summary>
    public class PageNavigation : INavigation {
        /// <summary>
        /// Kept from construction; navigation calls go to DesktopUi regardless of which page
        /// created the wrapper.
        /// </summary>
        private readonly Page _owner;
        public PageNavigation(Page owner) => _owner = owner;

        public Task PushModalAsync(Page page) => PelbeTro.Core.DesktopUi.PushModalAsync(page);
        public Task PopModalAsync()           => PelbeTro.Core.DesktopUi.PopModalAsync();
        public Task PushAsync(Page page)      => PelbeTro.Core.DesktopUi.PushAsync(page);
        /// <summary>
        /// The animated flag is ignored.
        /// </summary>
        public Task PushAsync(Page page, bool animated) => PelbeTro.Core.DesktopUi.PushAsync(page);
        public Task PopAsync()                => PelbeTro.Core.DesktopUi.PopAsync();
        /// <summary>
        /// Both stacks are read live from DesktopUi on every access.
        /// </summary>
        public IReadOnlyList<Page> ModalStack  => PelbeTro.Core.DesktopUi.ModalStack;
        public IReadOnlyList<Page> NavigationStack => PelbeTro.Core.DesktopUi.NavigationStack;
    }

    /// <summary>MAUI Shell → 桌面环境的空壳占位</summary>
    public class Shell {
        /// <summary>
        /// Static and settable; nothing in this compatibility layer assigns it, so it stays null
        /// unless app code sets it.
        /// </summary>
        public static Shell? Current { get; set; }
        public Page? CurrentPage { get; set; }

        /// <summary>模拟 MAUI 的 GoToAsync 导航</summary>
        public Task GoToAsync(string uri) => PelbeTro.Core.DesktopUi.GoToAsync(uri);

        // Shell 导航隐藏（桌面无 Shell 导航条）
        public static void SetNavBarIsVisible(Page page, bool value) { }
        /// <summary>
        /// These setters are no-ops that exist only so shared code that hides bars or sets back
        /// behaviour still compiles.
        /// </summary>
        public static void SetTabBarIsVisible(Page page, bool value) { }
        public static void SetBackButtonBehavior(Page page, BackButtonBehavior behavior) { }
    }

    /// <summary>MAUI Application → WPF 等效</summary>
    public class Application {
        /// <summary>
        /// A separate type from System.Windows.Application; these properties are plain storage with
        /// no effect on WPF.
        /// </summary>
        public static Application? Current { get; set; }
        public Page?            MainPage  { get; set; }
    }

    /// <summary>MAUI Command → System.Windows.Input.ICommand 实现</summary>
    public class Command : System.Windows.Input.ICommand {
        /// <summary>
        /// At most one of the two delegates drives Execute; when both are set, the async one wins.
        /// </summary>
        private readonly Action<object?>?          _execute;
        private readonly Func<object?, Task>?       _executeAsync;
        private readonly Func<object?, bool>?       _canExecute;

        /// <summary>
        /// Parameterless forms wrap the delegate in one that ignores the command parameter.
        /// </summary>
        public Command(Action execute) : this(_ => execute()) { }
        public Command(Action execute, Func<bool> canExecute) : this(_ => execute(), _ => canExecute()) { }
        public Command(Action<object?> execute) => _execute = execute;
        public Command(Action<object?> execute, Func<object?, bool> canExecute)
            => (_execute, _canExecute) = (execute, canExecute);

        /// <summary>
        /// Chains through the one-argument constructor, then sets _executeAsync explicitly, so
        /// Execute awaits the task.
        /// </summary>
        public Command(Func<Task> executeAsync) : this(_ => executeAsync())
            => _executeAsync = _ => executeAsync();
        public Command(Func<object?, Task> executeAsync) => _executeAsync = executeAsync;

        public Command(Func<Task> executeAsync, Func<bool> canExecute) : this(_ => executeAsync(), _ => canExecute())
            => _executeAsync = _ => executeAsync();

        /// <summary>
        /// Without a predicate the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        /// <summary>
        /// async void because ICommand.Execute returns void; the try/catch catches exceptions from
        /// the awaited task as well, so a failing handler neither crashes the app nor reports its
        /// failure.
        /// </summary>
        public async void Execute(object? parameter) {
            try {
                if (_executeAsync != null) await _executeAsync(parameter);
                else _execute?.Invoke(parameter);
            } catch { }
        }
        /// <summary>
        /// Raises CanExecuteChanged so WPF controls bound to the command query CanExecute again.
        /// </summary>
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        public event EventHandler? CanExecuteChanged;
    }

    /// <summary>MAUI Command&lt;T&gt; 泛型命令</summary>
    public class Command<T> : System.Windows.Input.ICommand {
        private readonly Action<T?>?          _execute;
        private readonly Func<T?, Task>?       _executeAsync;
        private readonly Func<T?, bool>?       _canExecute;

        public Command(Action<T?> execute) => _execute = execute;
        public Command(Action<T?> execute, Func<T?, bool> canExecute) => (_execute, _canExecute) = (execute, canExecute);
        public Command(Func<T?, Task> executeAsync) => _executeAsync = executeAsync;
        public Command(Func<T?, Task> executeAsync, Func<T?, bool> canExecute) => (_executeAsync, _canExecute) = (executeAsync, canExecute);

        /// <summary>
        /// The parameter is cast straight to T, so a binding must pass a T or null.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke((T?)parameter) ?? true;
        public async void Execute(object? parameter) {
            try {
                if (_executeAsync != null) await _executeAsync((T?)parameter);
                else _execute?.Invoke((T?)parameter);
            } catch { }
        }
        public void ChangeCanExecute() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        public event EventHandler? CanExecuteChanged;
    }

    /// <summary>MAUI 图片源 → WPF 相对路径</summary>
    public class ImageSource {
        public string? File { get; protected set; }
        /// <summary>
        /// Both factories only record the string; nothing here loads or checks the image.
        /// </summary>
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        /// <summary>
        /// A URI is stored in File as well, giving the same FileImageSource type as a local path.
        /// </summary>
        public static ImageSource FromUri(string uri) => new FileImageSource { File = uri };
    }

    /// <summary>MAUI File 图源占位</summary>
    public class FileImageSource : ImageSource { }

    /// <summary>MAUI NavigationPage 占位（Desktop 是单窗口，不需要导航页栏）</summary>
    public static class NavigationPage {
        // 仅为编译兼容，Desktop 不直接使用导航栏
        public static void SetHasNavigationBar(Page page, bool value) { }
        /// <summary>
        /// No-ops kept so shared code that configures navigation bars compiles.
        /// </summary>
        public static void SetHasBackButton(Page page, bool value) { }
    }

    /// <summary>MAUI BackButtonBehavior 占位</summary>
    public class BackButtonBehavior { }

    /// <summary>MAUI DependencyService → 轻量依赖注入（支持注册/获取）</summary>
    public static class DependencyService {
        /// <summary>
        /// One instance per exact type key; the dictionary has no locking.
        /// </summary>
        private static readonly Dictionary<Type, object> Registry = new();

        /// <summary>
        /// Registering again for the same T replaces the earlier instance.
        /// </summary>
        public static void Register<T>(T instance) where T : class
            => Registry[typeof(T)] = instance;

        /// <summary>
        /// The implementation is constructed right away, not on first Get, and is shared by every
        /// later Get.
        /// </summary>
        public static void Register<T, TImpl>() where T : class where TImpl : class, T, new()
            => Registry[typeof(T)] = new TImpl();

        /// <summary>
        /// The target argument is ignored and one shared instance is always returned; the lookup
        /// uses typeof(T) exactly, so an object registered as an interface is found only by asking
        /// for that interface, and an unregistered type gives null.
        /// </summary>
        public static T? Get<T>(DependencyFetchTarget target = DependencyFetchTarget.GlobalInstance) where T : class
            => Registry.TryGetValue(typeof(T), out var v) ? v as T : null;
    }
}

// ═══════════════════════════════════════════════════════════
//  MAUI 扩展方法补充
// ═══════════════════════════════════════════════════════════

namespace System.Collections.Generic {
    /// <summary>提供类似 MAUI 的扩展方法，WPF 兼容</summary>
    public static class MauiCollectionExtensions {
        /// <summary>
        /// Copies the elements at call time; a null source gives an empty collection instead of
        /// throwing.
        /// </summary>
        public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) {
            return source != null ? new ObservableCollection<T>(source) : new ObservableCollection<T>();
        }
    }
}
