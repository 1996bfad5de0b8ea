/*
 * Drives the membership page: LoadAsync reads the stored access token, asks the membership API
 * whether the user is a current member, and fills the status texts. It then loads the active
 * categories and the first category's products into bound collections. SelectCategory switches the
 * product list, and Buy opens a modal payment window whose callback reruns LoadAsync.
 */
using PelbeTro.Models;
using PelbeTro.Service.Membership;
using PelbeTro.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PelbeTro.ViewModels
{
    public class MembershipViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Both services are created once per view model, and every call passes the access token
        /// read at that moment.
        /// </summary>
        private readonly MembershipApi _membershipApi = new();
        private readonly MembershipProductService _productService = new();

        public ObservableCollection<MembershipCategory> Categories { get; } = new();
        public ObservableCollection<MembershipProduct> Products { get; } = new();
        public MembershipCategory? SelectedCategory { get; set; }
        public MembershipProduct? SelectedProduct { get; set; }

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; OnPropertyChanged(nameof(IsLoading)); }
        }

        private bool _isVip;
        public bool IsVip
        {
            get => _isVip;
            // IsNotVip is derived from IsVip, so it must be notified here or bindings to it would
            // go stale.
            set { _isVip = value; OnPropertyChanged(nameof(IsVip)); OnPropertyChanged(nameof(IsNotVip)); }
        }

        public bool IsNotVip => !IsVip;

        private string _vipStatusText = "查询中...";
        public string VipStatusText
        {
            get => _vipStatusText;
            set { _vipStatusText = value; OnPropertyChanged(nameof(VipStatusText)); }
        }

        private string _vipExpireText = "";
        public string VipExpireText
        {
            get => _vipExpireText;
            set { _vipExpireText = value; OnPropertyChanged(nameof(VipExpireText)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

        /// <summary>
        /// The load runs without being awaited, and LoadAsync catches its own exceptions.
        /// </summary>
        public void OnPageAppearing() => _ = LoadAsync();

        public async System.Threading.Tasks.Task LoadAsync()
        {
            try
            {
                IsLoading = true;
                var token = Appsetting.AccessToken;
                // Without a token, the method sets the two texts and returns, leaving IsVip and
                // the lists as they were; the finally block still clears IsLoading.
                if (string.IsNullOrWhiteSpace(token)) { VipStatusText = "未登录"; VipExpireText = "登录后可购买会员"; return; }

                var status = await _membershipApi.GetCurrentStatusAsync(token);
                // A status with IsVip true but IsExpired true gives false, and a null status also
                // gives false.
                IsVip = status?.IsVip == true && !(status.IsExpired);
                VipStatusText = IsVip ? "已是会员" : "未开通会员";
                VipExpireText = IsVip && status?.EndTime != null ? $"有效期至 {status.EndTime:yyyy-MM-dd HH:mm}" : "开通会员，AI 数据功能无限用";

                var cats = await _productService.GetCategoriesAsync(token);
                Categories.Clear();
                // Only categories with Status 1 are kept, and a null result counts as empty; Id
                // breaks ties between equal SortOrder values.
                foreach (var c in (cats ?? new List<MembershipCategory>()).Where(c => c.Status == 1).OrderBy(c => c.SortOrder).ThenBy(c => c.Id))
                    Categories.Add(c);

                // The IsSelected flags are set only in SelectCategory, not here.
                if (Categories.Count > 0) { SelectedCategory = Categories[0]; await LoadProductsAsync(Categories[0].Id); }
            }
            catch (Exception ex)
            {
                // Only the status text changes, so the expire text and both lists keep their
                // earlier values.
                VipStatusText = "加载失败，请检查网络";
            }
            finally { IsLoading = false; }
        }

        public async System.Threading.Tasks.Task LoadProductsAsync(long categoryId)
        {
            try
            {
                var token = Appsetting.AccessToken;
                if (string.IsNullOrWhiteSpace(token)) return;
                var products = await _productService.GetProductsAsync(categoryId, token);
                Products.Clear();
                // Descending on a bool puts recommended products first; for example, recommended
                // (SortOrder 5) precedes plain (SortOrder 1).
                foreach (var p in (products ?? new List<MembershipProduct>()).Where(p => p.Status == 1)
                    .OrderByDescending(p => p.IsRecommend).ThenBy(p => p.SortOrder).ThenBy(p => p.Id))
                    Products.Add(p);
            }
            catch (Exception ex)
            {
                Products.Clear();
                Core.Ui.Error("提示", "商品加载失败，请检查网络");
            }
        }

        public void SelectCategory(MembershipCategory category)
        {
            SelectedCategory = category;
            foreach (var c in Categories) c.IsSelected = c == category;
            // Refresh
            var arr = Categories.ToList();
            // Clearing and re-adding the same items raises collection change notifications, so
            // bound views rebuild their items and show the new IsSelected values.
            Categories.Clear();
            foreach (var c in arr) Categories.Add(c);
            _ = LoadProductsAsync(category.Id);
        }

        public void Buy(MembershipProduct product)
        {
            SelectedProduct = product;
            // The category name falls back to a default label when nothing is selected, and the
            // callback refreshes the status after payment.
            var win = new PaymentWindow(product, SelectedCategory?.CategoryName ?? "会员", () => { _ = LoadAsync(); });
            MainWindow.SetOwnerIfShown(win);
            // ShowDialog blocks until the payment window closes.
            win.ShowDialog();
        }
    }
}
