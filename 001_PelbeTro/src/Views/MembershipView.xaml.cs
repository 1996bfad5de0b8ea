/*
 * Shows the membership shop: the view model supplies categories and products, and this code-behind
 * gates every load and purchase behind sign-in, reloading whenever the page appears, Refresh is
 * clicked or a login succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Service;
using PelbeTro.ViewModels;

namespace PelbeTro.Views
{
    public partial class MembershipView : UserControl, IPageAppearing
    {
        private readonly MembershipViewModel _vm = new();

        public MembershipView()
        {
            InitializeComponent();
            DataContext = _vm;
        }

        public void OnPageAppearing()
        {
            // Without a session nothing is loaded; the user is only offered the login prompt.
            if (!Appsetting.IsLogin)
            {
                if (Ui.Confirm("未登录", "购买/使用会员需要先登录。现在去登录吗？"))
                    ShowLoginWindow();
                return;
            }
            _vm.OnPageAppearing();
        }

        private void ShowLoginWindow()
        {
            MainWindow.ShowLoginWindow();
            // The session is checked again after the login window returns, so the shop loads only
            // if that login actually succeeded.
            if (Appsetting.IsLogin)
                _vm.OnPageAppearing();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => _vm.OnPageAppearing();

        private void Category_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb && rb.Tag is MembershipCategory cat)
                _vm.SelectCategory(cat);
        }

        private void Product_Click(object sender, RoutedEventArgs e)
        {
            if (!Appsetting.IsLogin)
            {
                ShowLoginWindow();
                return;
            }

            // Products can be bought from a button or a clickable card; both carry the product in
            // Tag, and any other sender is ignored.
            MembershipProduct? product = null;
            if (sender is Button btn && btn.Tag is MembershipProduct p1) product = p1;
            else if (sender is Border b && b.Tag is MembershipProduct p2) product = p2;
            if (product == null) return;

            _vm.Buy(product);
        }
    }
}
