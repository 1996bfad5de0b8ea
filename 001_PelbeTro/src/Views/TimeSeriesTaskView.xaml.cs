/*
 * Runs a multi-year fetch screen whose state lives in a view model owned by this control and set
 * as its DataContext. The buttons only set that view model's fields or call its methods. The
 * per-dataset buttons work out which dataset was clicked from their Tag, which is bound to the
 * list item itself. The page only passes on its appearance when the user is logged in.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeTro.Models.TimeSeries;
using PelbeTro.ViewModels;
using PelbeTro.Views.Dialogs;

namespace PelbeTro.Views;

public partial class TimeSeriesTaskView : UserControl, IRefreshablePage
{
    private readonly TimeSeriesTaskViewModel _vm = new();

    public TimeSeriesTaskView()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    /// <summary>
    /// When the user is not logged in, this shows an alert and returns before the view model's
    /// OnPageAppearing runs.
    /// </summary>
    public void OnPageAppearing()
    {
        if (!Appsetting.IsLogin)
        {
            Core.Ui.Alert("未登录", "跨年抓取需要先登录");
            return;
        }
        _vm.OnPageAppearing();
    }

    private void Quick25_Click(object sender, RoutedEventArgs e)
    {
        // The range ends at last year, not the current one. For example, in 2030 this gives
        // 2005–2029, which is 25 years counting both ends.
        _vm.StartYear = (DateTime.Now.Year - 25).ToString();
        _vm.EndYear = (DateTime.Now.Year - 1).ToString();
    }

    private void Quick10_Click(object sender, RoutedEventArgs e)
    {
        _vm.StartYear = (DateTime.Now.Year - 10).ToString();
        _vm.EndYear = (DateTime.Now.Year - 1).ToString();
    }

    private void Start_Click(object sender, RoutedEventArgs e) => _vm.StartFetch();
    private void Pause_Click(object sender, RoutedEventArgs e) => _vm.PauseFetch();

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        // The pattern match does nothing when the sender is not a Button or its Tag is not a
        // dataset.
        if ((sender as Button)?.Tag is TimeSeriesDataset ds) _vm.UseDataset(ds);
    }

    private void Style_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not TimeSeriesDataset ds) return;
        var win = new SeriesStyleWindow(ds.Id) { Owner = Window.GetWindow(this) };
        // ShowDialog blocks until the style window closes, so the notification below runs only
        // after editing ends.
        win.ShowDialog();
        CreatVideoView.NotifyCreationChanged();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is TimeSeriesDataset ds) _vm.DeleteDataset(ds);
    }
}
