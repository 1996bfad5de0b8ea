/*
 * Describes the user's own videos and the list replies that carry them. MyVideoItemModel raises
 * PropertyChanged only for CoverImage and Status. This lets the cover arrive after the item is
 * shown, and it lets a status change refresh every label derived from the status. Its other fields
 * raise nothing, so bindings do not see later changes to them. The envelope classes wrap the paged
 * list, and GetMyVideoResult always starts with a non-null Items collection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace PelbeTro.Models
{
    public class MyVideoItemModel : INotifyPropertyChanged
    {
        private ImageSource? _coverImage;
        private int _status;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public string Vid { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Cover { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string CreatedAt { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to DateTime.MinValue, so an item left unparsed compares earlier than any real
        /// date.
        /// </summary>
        public DateTime ParsedCreatedAt { get; set; } = DateTime.MinValue;

        public ImageSource? CoverImage
        {
            get => _coverImage;
            set { if (_coverImage != value) { _coverImage = value; Raise(nameof(CoverImage)); } }
        }

        public int Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    // Every property derived from Status is raised with it, so a new derived
                    // property needs its own Raise call here.
                    Raise(nameof(Status));
                    Raise(nameof(StatusText));
                    Raise(nameof(ShowStatusBadge));
                    Raise(nameof(IsOnline));
                    Raise(nameof(IsOffline));
                }
            }
        }

        public long PlayCount { get; set; }

        public string PlayCountText
        {
            get
            {
                // Thresholds are one hundred million and ten thousand, with at most one decimal.
                // 123456 gives 12.3万, 250000000 gives 2.5亿, and 9999 stays 9999. Rounding can
                // reach the next unit's value: 99999999 gives 10000万.
                if (PlayCount >= 100000000) return $"{PlayCount / 100000000.0:0.#}亿播放";
                if (PlayCount >= 10000) return $"{PlayCount / 10000.0:0.#}万播放";
                return $"{PlayCount}播放";
            }
        }

        /// <summary>
        /// Status 0, 1 and 3 have labels and 2 gives an empty label. Any other code also gives
        /// empty text, while ShowStatusBadge is still true for it.
        /// </summary>
        public string StatusText =>
            Status == 0 ? "审核中" :
            Status == 1 ? "未发布" :
            Status == 2 ? "" :
            Status == 3 ? "已下线" :
            string.Empty;

        /// <summary>审核通过时不显示 badge，其余状态都要显示</summary>
        public bool ShowStatusBadge => Status != 2;

        /// <summary>是否已发布（可见）</summary>
        public bool IsOnline => Status == 2;

        /// <summary>是否已下线</summary>
        public bool IsOffline => Status == 3;
    }

    public class MyVideoListEnvelope
    {
        public int Code { get; set; }
        public string Msg { get; set; } = string.Empty;
        public MyVideoListData? Data { get; set; }
    }

    /// <summary>
    /// Items stays null when the reply omits it.
    /// </summary>
    public class MyVideoListData
    {
        public long Total { get; set; }
        public ObservableCollection<MyVideoItemModel>? Items { get; set; }
    }

    /// <summary>
    /// Flat result: Total and Items sit at the top level, and Items starts as an empty collection
    /// rather than null.
    /// </summary>
    public class GetMyVideoResult
    {
        public int Code { get; set; }
        public string Msg { get; set; } = string.Empty;
        public long Total { get; set; }
        public ObservableCollection<MyVideoItemModel> Items { get; set; } = new();
    }
}
