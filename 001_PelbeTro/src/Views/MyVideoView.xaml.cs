/*
 * Lists the user's own videos. The view model holds the list and does all loading, while this
 * code-behind turns keystrokes into one delayed search, scrolling near the bottom into page loads,
 * and row buttons into distribute, take-down and republish actions. A session change clears the
 * search box, which in turn schedules a search with empty text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PelbeTro.Core;
using PelbeTro.Views.Dialogs;
using PelbeTro.Models;
using PelbeTro.ViewModels;

namespace PelbeTro.Views
{
    public partial class MyVideoView : UserControl, IPageAppearing
    {
        private readonly MyVideoViewModel _vm = new();
        private DispatcherTimer? _searchTimer;
        /// <summary>
        /// Holds the latest search text and is read only when the timer fires, so a burst of typing
        /// leads to a single search for its final text.
        /// </summary>
        private string _pendingSearch = string.Empty;

        public MyVideoView()
        {
            InitializeComponent();
            DataContext = _vm;
            Appsetting.SessionChanged += (_, _) =>
            {
                try
                {
                    // Dispatcher.Invoke lets the handler update the text box from whichever thread
                    // raises the event; any failure is ignored.
                    Dispatcher.Invoke(() =>
                    {
                        if (SearchBox != null) SearchBox.Text = string.Empty;
                    });
                }
                catch { }
            };
        }

        public void OnPageAppearing() => _vm.RefreshNowAsync();

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _pendingSearch = SearchBox.Text;
            if (_searchTimer == null)
            {
                _searchTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(350) };
                _searchTimer.Tick += (_, _) =>
                {
                    _searchTimer!.Stop();
                    _vm.SearchAsync(_pendingSearch);
                };
            }
            // Every keystroke restarts the timer, so the search runs 350 ms after the last one:
            // three letters typed 100 ms apart give one search for all three.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void VideoList_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Events with no vertical movement are ignored.
            if (e.VerticalChange == 0) return;
            var scroller = e.OriginalSource as ScrollViewer ?? VideoList.GetScrollViewer();
            if (scroller == null || scroller.ExtentHeight <= 0) return;
            // Loads more within 80 px of the end: offset 900 plus viewport 400 is 1300, which
            // reaches an extent of 1360 minus 80. Several scroll events in a row near the bottom
            // each call LoadMoreAsync.
            if (scroller.VerticalOffset + scroller.ViewportHeight >= scroller.ExtentHeight - 80)
                _vm.LoadMoreAsync();
        }

        private void VideoList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (VideoList.SelectedItem is MyVideoItemModel item)
                _vm.OpenInBrowser(item);
        }

        private void Distribute_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the row's video item; without one the click does
            // nothing.
            var item = (sender as Button)?.DataContext as MyVideoItemModel;
            if (item == null) return;
            try
            {
                var win = new DistributeWindow(item)
                {
                    Owner = Window.GetWindow(this)
                };
                win.ShowDialog();
            }
            catch (System.Exception ex)
            {
                Ui.Error("无法打开分发助手", ex.Message);
            }
        }

        private void OffVideo_Click(object sender, RoutedEventArgs e)
            => _vm.OffVideoCommand.Execute((sender as Button)?.DataContext as MyVideoItemModel);

        private void ReleaseVideo_Click(object sender, RoutedEventArgs e)
            => _vm.ReleaseVideoCommand.Execute((sender as Button)?.DataContext as MyVideoItemModel);
    }

    internal static class ListBoxExtensions
    {
        /// <summary>
        /// Expects the list's first visual child to be a Border wrapping the ScrollViewer; any
        /// other template yields null.
        /// </summary>
        public static ScrollViewer? GetScrollViewer(this ListBox listBox)
            => (System.Windows.Media.VisualTreeHelper.GetChild(listBox, 0) as System.Windows.Controls.Border)?.Child as ScrollViewer;
    }
}
