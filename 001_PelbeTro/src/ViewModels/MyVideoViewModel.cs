/*
 * Shows the signed-in user's own videos in GetDataArray, loaded page by page with an optional
 * keyword. RefreshAsync and LoadMoreAsync both go through LoadContentAsync. It checks the stored
 * login, calls MyVideoApi, rewrites each item's links and time, and then replaces or extends the
 * list on the UI thread before passing the page to a background cover loader. _isBusy stops loads
 * from overlapping, and _sessionGeneration lets a session change throw away responses that belong
 * to the previous session. SearchAsync debounces keyword changes into a refresh, and the offline
 * and release commands ask for confirmation before calling the API.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Models;
using PelbeTro.Service.GetContent;

namespace PelbeTro.ViewModels
{
    public partial class MyVideoViewModel : ObservableObject
    {
        [ObservableProperty]
        private bool _loginTitleisShow;

        [ObservableProperty]
        private ObservableCollection<MyVideoItemModel> _getDataArray = new ObservableCollection<MyVideoItemModel>();

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private long _total;

        public bool IsLoggedIn => !LoginTitleisShow;

        /// <summary>
        /// The generated setter calls this only when the value actually changes, so IsLoggedIn
        /// listeners are notified and the empty placeholder is recomputed.
        /// </summary>
        partial void OnLoginTitleisShowChanged(bool value)
        {
            OnPropertyChanged(nameof(IsLoggedIn));
            RefreshEmptyState();
        }

        [ObservableProperty]
        private string _emptyTitle = "暂无作品";

        [ObservableProperty]
        private bool _emptyIsVisible;

        private void RefreshEmptyState()
        {
            // The placeholder shows only when the user is logged in, nothing is loading and the
            // list is empty, so this is rerun after any of those three changes.
            EmptyIsVisible = !LoginTitleisShow && !IsLoading && GetDataArray.Count == 0;
        }

        private UserLoginInfo _userLoginInfo = new UserLoginInfo();
        /// <summary>
        /// Next page to request, counted from 1. It is reset to 1 on refresh and on session change,
        /// and incremented after each successful page.
        /// </summary>
        private int _currentPageIndex = 1;
        /// <summary>
        /// Becomes false once a page returns fewer than PageSize items or a request fails, which
        /// blocks further non-refresh loads.
        /// </summary>
        private bool _hasMoreData = true;
        /// <summary>
        /// Held for the whole of LoadContentAsync, so a second refresh or load-more call returns at
        /// once instead of running alongside it.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Trimmed keyword sent with every page request. SearchAsync compares new input against it
        /// to ignore repeats.
        /// </summary>
        private string _searchKeyword = string.Empty;
        /// <summary>
        /// Set when a keyword change arrives while a load is running, so a refresh follows it.
        /// </summary>
        private bool _refreshPending;
        private const int PageSize = 12;

        public MyVideoViewModel()
        {
            // Every session change, login or logout, resets this screen through OnSessionChanged.
            Appsetting.SessionChanged += (_, __) => OnSessionChanged();
        }

        /// <summary>
        /// Runs the action synchronously on the WPF dispatcher, or inline when already on the UI
        /// thread. With no Application the action is skipped, so callers such as the confirm
        /// dialogs then see false.
        /// </summary>
        private static void OnUi(Action action)
        {
            var app = System.Windows.Application.Current;
            if (app == null)
                return;
            app.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Incremented on each session change. Loads capture it at start and drop their results
        /// once it has moved on.
        /// </summary>
        private int _sessionGeneration;
        private CancellationTokenSource? _searchCts;

        /// <summary>
        /// Reads the saved login JSON from Preferences and sets _userLoginInfo and
        /// LoginTitleisShow. It returns true only when a non-empty AccessToken is present. A
        /// missing entry, a null result, an empty token or any exception, such as malformed JSON,
        /// all fall back to empty info and the logged-out state. It contains no await, so it
        /// completes synchronously.
        /// </summary>
        private async Task<bool> EnsureUserAsync()
        {
            try
            {
                var saved = Preferences.Get("UserLoginInfo", null);
                if (string.IsNullOrEmpty(saved))
                {
                    _userLoginInfo = new UserLoginInfo();
                    LoginTitleisShow = true;
                    RefreshEmptyState();

                    return false;
                }

                var userlogin = Newtonsoft.Json.JsonConvert.DeserializeObject<UserLoginInfo>(saved);

                if (userlogin == null || string.IsNullOrEmpty(userlogin.AccessToken))
                {
                    _userLoginInfo = new UserLoginInfo();
                    LoginTitleisShow = true;

                    return false;
                }

                _userLoginInfo = userlogin;
                LoginTitleisShow = false;
                RefreshEmptyState();

                return true;
            }
            catch
            {
                _userLoginInfo = new UserLoginInfo();
                LoginTitleisShow = true;
                RefreshEmptyState();

                return false;
            }
        }

        private void OnSessionChanged()
        {
            // Bumped first so any load already awaiting the API discards its response when it
            // returns.
            _sessionGeneration++;
            bool loggedIn = Appsetting.IsLogin;

            _userLoginInfo = new UserLoginInfo();
            OnUi(() =>
            {
                _isBusy = false;
                _refreshPending = false;
                _hasMoreData = true;
                _currentPageIndex = 1;
                _searchKeyword = string.Empty;
                _searchCts?.Cancel();

                IsLoading = false;
                LoginTitleisShow = !loggedIn;
                GetDataArray = new ObservableCollection<MyVideoItemModel>();
                OnPropertyChanged(nameof(GetDataArray));
                Total = 0;
                EmptyTitle = "暂无作品";
                RefreshEmptyState();
            });

            // A fresh first page is requested only when Appsetting reports a login; otherwise the
            // screen stays cleared and logged out.
            if (loggedIn)
                _ = RefreshAsync();
        }

        /// <summary>
        /// Returns DateTime.MinValue for blank or unparseable text, which LoadContentAsync treats
        /// as "leave the text unchanged". The listed exact formats are tried first with the
        /// invariant culture, then a general parse.
        /// </summary>
        private static DateTime SafeParseTime(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return DateTime.MinValue;

            var value = text.Trim();

            string[] formats =
            {
                "yyyy-MM-ddTHH:mm:ss.fffZ",
                "yyyy-MM-ddTHH:mm:ssZ",
                "yyyy-MM-ddTHH:mm:ss.fff",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-dd HH:mm"
            };

            if (DateTime.TryParseExact(value,
                    formats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                    out var exactTime))
                return exactTime;

            if (DateTime.TryParse(value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                    out var parsed))
                return parsed;

            return DateTime.MinValue;
        }

        /// <summary>
        /// With isRefresh true it restarts at page 1 and replaces the list. Otherwise it appends
        /// the next page, and it does nothing when no more data is expected.
        /// </summary>
        private async Task LoadContentAsync(bool isRefresh = false)
        {
            if (_isBusy)
                return;

            if (!isRefresh && !_hasMoreData)
                return;

            var generation = _sessionGeneration;

            try
            {
                _isBusy = true;

                // When the login is unusable the list is emptied only if the screen is still
                // logged out at the moment the UI callback runs.
                if (!await EnsureUserAsync())
                {
                    OnUi(() =>
                    {
                        if (!IsLoggedIn)
                        {
                            GetDataArray = new ObservableCollection<MyVideoItemModel>();
                            OnPropertyChanged(nameof(GetDataArray));
                            Total = 0;
                        }

                        RefreshEmptyState();
                    });

                    return;
                }

                if (isRefresh)
                {
                    _currentPageIndex = 1;
                    _hasMoreData = true;
                }

                var response = await MyVideoApi.GetMyVideos(
                    _userLoginInfo.AccessToken,
                    _currentPageIndex,
                    PageSize,
                    _searchKeyword);

                // The session changed during the request, so the page is dropped. The finally
                // block then leaves _isBusy alone because OnSessionChanged already reset it.
                if (generation != _sessionGeneration)
                    return;

                if (response?.Code == 200)
                {
                    var pageData = response.Items?.ToList() ?? new List<MyVideoItemModel>();

                    foreach (var item in pageData)
                    {
                        // Relative paths get Appsetting.ossUrl prepended, so "covers/a.jpg" and
                        // "/covers/a.jpg" both become ossUrl + "/covers/a.jpg". Links starting
                        // with http are kept as they are, and a null Cover becomes empty so
                        // LoadCoverAsync skips it.
                        if (string.IsNullOrEmpty(item.Cover))
                            item.Cover = string.Empty;
                        else if (!item.Cover.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            item.Cover = Appsetting.ossUrl + "/" + item.Cover.TrimStart('/');

                        if (!string.IsNullOrEmpty(item.Url) &&
                            !item.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                            item.Url = Appsetting.ossUrl + "/" + item.Url.TrimStart('/');

                        // On success ParsedCreatedAt keeps the value and CreatedAt is replaced by
                        // display text. Unparseable strings stay as the server sent them.
                        var parsedTime = SafeParseTime(item.CreatedAt);
                        if (parsedTime != DateTime.MinValue)
                        {
                            item.ParsedCreatedAt = parsedTime;
                            item.CreatedAt = parsedTime.ToString("yyyy年M月d日 HH:mm", CultureInfo.InvariantCulture);
                        }
                    }

                    if (isRefresh)
                    {
                        var newCollection = new ObservableCollection<MyVideoItemModel>(pageData);

                        OnUi(() =>
                        {
                            // Checked again on the UI thread because a session change can land
                            // between the response and this callback.
                            if (generation != _sessionGeneration)
                                return;

                            GetDataArray = newCollection;
                            Total = response.Total;
                            OnPropertyChanged(nameof(GetDataArray));
                            RefreshEmptyState();
                        });
                    }
                    else
                    {
                        OnUi(() =>
                        {
                            if (generation != _sessionGeneration)
                                return;

                            foreach (var item in pageData)
                            {
                                // Appended items are skipped when Vid is empty or already in the
                                // list (ordinal match), so an item returned on two pages appears
                                // once.
                                if (!string.IsNullOrEmpty(item.Vid) &&
                                    !GetDataArray.Any(x => string.Equals(x.Vid, item.Vid, StringComparison.Ordinal)))
                                {
                                    GetDataArray.Add(item);
                                }
                            }

                            Total = response.Total;
                            RefreshEmptyState();
                        });
                    }

                    // A full page of 12 keeps _hasMoreData true and moves to page 2. A page of 7
                    // marks the end.
                    _currentPageIndex++;
                    _hasMoreData = pageData.Count >= PageSize;

                    // Covers load on the thread pool without being awaited, so _isBusy clears
                    // without waiting for thumbnails.
                    _ = Task.Run(() => LoadCoversAsync(pageData));
                }
                else
                {
                    // A null or non-200 response stops further load-more. On a refresh it also
                    // empties the list and zeroes Total.
                    _hasMoreData = false;

                    if (isRefresh)
                    {
                        OnUi(() =>
                        {
                            if (generation != _sessionGeneration)
                                return;

                            GetDataArray = new ObservableCollection<MyVideoItemModel>();
                            OnPropertyChanged(nameof(GetDataArray));
                            Total = 0;
                            RefreshEmptyState();
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The finally block still releases _isBusy for the
                // current session.
                Debug.WriteLine("加载 MyVideo 失败: " + ex.Message);
            }
            finally
            {
                if (generation == _sessionGeneration)
                {
                    _isBusy = false;
                    if (_refreshPending)
                    {
                        _refreshPending = false;
                        _ = RunPendingRefreshAsync();
                    }
                }
            }
        }

        private async Task RunPendingRefreshAsync()
        {
            await Task.Yield();
            await RefreshAsync();
        }

        /// <summary>
        /// Shared by all instances: a client with a 15-second timeout, a URL-keyed cache of decoded
        /// thumbnails in which null marks a failed URL, and a gate allowing at most four downloads
        /// at once.
        /// </summary>
        private static readonly HttpClient CoverHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly ConcurrentDictionary<string, System.Windows.Media.ImageSource?> CoverCache = new();
        private static readonly SemaphoreSlim CoverGate = new SemaphoreSlim(4);

        /// <summary>
        /// Starts every item's cover load together. CoverGate limits how many actually download at
        /// once.
        /// </summary>
        private static async Task LoadCoversAsync(IEnumerable<MyVideoItemModel> items)
        {
            var tasks = items.Select(LoadCoverAsync).ToArray();
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// The cache is checked both before and after entering the gate, so a task that waited does
        /// not download a URL another task finished meanwhile.
        /// </summary>
        private static async Task LoadCoverAsync(MyVideoItemModel item)
        {
            var url = item.Cover;
            if (string.IsNullOrWhiteSpace(url))
                return;

            if (CoverCache.TryGetValue(url, out var cached))
            {
                if (cached != null)
                    OnUi(() => item.CoverImage = cached);
                return;
            }

            await CoverGate.WaitAsync();
            try
            {
                if (CoverCache.TryGetValue(url, out cached))
                {
                    if (cached != null)
                        OnUi(() => item.CoverImage = cached);
                    return;
                }

                var data = await CoverHttp.GetByteArrayAsync(url);

                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed straight after.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                // Decoding at 160 pixels wide keeps each cached thumbnail small.
                bitmap.DecodePixelWidth = 160;
                using (var ms = new MemoryStream(data))
                {
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();
                }
                // Freezing lets the bitmap, created on a pool thread, be assigned and drawn on the
                // UI thread.
                bitmap.Freeze();

                CoverCache[url] = bitmap;
                OnUi(() => item.CoverImage = bitmap);
            }
            catch
            {
                // Any failure, whether timeout, HTTP error or undecodable data, caches null, so
                // that URL is not tried again while the process runs.
                CoverCache[url] = null;
            }
            finally
            {
                CoverGate.Release();
            }
        }

        public async Task SearchAsync(string keyword)
        {
            // Null input counts as empty, and a keyword equal to the current one after trimming
            // does nothing.
            var normalized = keyword?.Trim() ?? string.Empty;

            if (normalized == _searchKeyword)
                return;

            _searchKeyword = normalized;
            EmptyTitle = string.IsNullOrEmpty(normalized) ? "暂无作品" : "没有找到相关作品";

            // Each new keyword cancels the previous pending delay, so only a keyword left
            // unchanged for 350 ms triggers a refresh.
            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
            var ct = _searchCts.Token;

            try
            {
                await Task.Delay(350, ct);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // Covers a cancel that arrives after the delay has finished but before this
            // continuation runs.
            if (ct.IsCancellationRequested)
                return;

            if (_isBusy)
            {
                _refreshPending = true;
                return;
            }

            await RefreshAsync();
        }

        public Task RefreshNowAsync() => RefreshAsync();

        /// <summary>
        /// IsLoading covers the whole load. The finally block resets it and recomputes the empty
        /// state even when the load returns early or throws.
        /// </summary>
        [RelayCommand]
        private async Task RefreshAsync()
        {
            if (_isBusy)
                return;

            try
            {
                IsLoading = true;
                await LoadContentAsync(true);
            }
            finally
            {
                IsLoading = false;
                RefreshEmptyState();
            }
        }

        public async Task LoadMoreAsync()
        {
            // Load-more runs only when idle, logged in and with more pages expected.
            if (_isBusy || !_hasMoreData || LoginTitleisShow)
                return;

            // Fewer than 12 items in the list means the first page was already the last, so no
            // further request is made.
            if (GetDataArray.Count < PageSize)
                return;

            await LoadContentAsync(false);
        }

        /// <summary>
        /// Shell execution hands the URL to the system's default handler. Failures are only logged.
        /// </summary>
        public void OpenInBrowser(MyVideoItemModel? model)
        {
            if (model == null || string.IsNullOrWhiteSpace(model.Url))
                return;

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = model.Url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Debug.WriteLine("打开作品链接失败: " + ex.Message);
            }
        }

        [RelayCommand]
        private async Task OffVideoAsync(MyVideoItemModel? model)
        {
            if (model == null)
                return;

            string title = string.IsNullOrWhiteSpace(model.Title) ? "该作品" : $"《{model.Title}》";
            bool confirmed = false;
            // The dialog runs synchronously through OnUi, so confirmed is set before the check
            // below.
            OnUi(() => confirmed = Core.Ui.Confirm("下架作品", $"确定下架{title}吗？下架后其他用户将无法看到该作品。"));
            if (!confirmed)
                return;

            try
            {
                if (!await EnsureUserAsync())
                    return;

                var response = await MyVideoApi.OfflineVideo(_userLoginInfo.AccessToken, model.Vid);
                if (response?.Code == 200)
                {
                    // On success only the local Status is set, to 3, with no reload of the list. A
                    // server message is shown on failure, and a generic one on exception.
                    model.Status = 3;
                }
                else
                {
                    var msg = string.IsNullOrEmpty(response?.Msg)
                        ? "下架失败，请重试"
                        : "下架失败：" + response.Msg;
                    OnUi(() => Core.Ui.Error("提示", msg));
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("下架视频失败: " + ex.Message);
                OnUi(() => Core.Ui.Error("提示", "操作失败，请重试"));
            }
        }

        [RelayCommand]
        private async Task ReleaseVideoAsync(MyVideoItemModel? model)
        {
            if (model == null)
                return;

            string title = string.IsNullOrWhiteSpace(model.Title) ? "该作品" : $"《{model.Title}》";
            bool confirmed = false;
            // The same synchronous confirmation pattern as OffVideoAsync.
            OnUi(() => confirmed = Core.Ui.Confirm("上架作品", $"确定重新上架{title}吗？上架后其他用户即可看到该作品。"));
            if (!confirmed)
                return;

            try
            {
                if (!await EnsureUserAsync())
                    return;

                var response = await MyVideoApi.ReleaseVideo(_userLoginInfo.AccessToken, model.Vid);
                if (response?.Code == 200)
                {
                    // On success only the local Status is set, to 2, with no reload of the list.
                    model.Status = 2;
                }
                else
                {
                    var msg = string.IsNullOrEmpty(response?.Msg)
                        ? "上架失败，请重试"
                        : "上架失败：" + response.Msg;
                    OnUi(() => Core.Ui.Error("提示", msg));
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("上架视频失败: " + ex.Message);
                OnUi(() => Core.Ui.Error("提示", "操作失败，请重试"));
            }
        }
    }
}
