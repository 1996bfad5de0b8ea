/*
 * Binding and payload models for the UI and server data. ClassifyModel forms a category tree
 * through ParentId and ChildList, and it raises change events for selection, underline colour and
 * font size. CreationCardItem raises an event on every property set so bound cards refresh.
 * MembershipCategory maps camelCase JSON fields and adds two local members excluded from
 * serialisation. BackgroundEffectModel and ChatExtractedDataItem are plain holders with no
 * notifications.
 */
using System.ComponentModel;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;

namespace PelbeTro.Models
{
    /// <summary>
    /// Selected and IsSelected share one value, but only the IsSelected setter raises
    /// PropertyChanged.
    /// </summary>
    public class ClassifyModel : INotifyPropertyChanged
    {
        /// <summary>
        /// id
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// 父分类id
        /// </summary>
        public long ParentId { get; set; }

        /// <summary>
        /// Typed as object, so it holds whatever value is assigned, numeric or text alike.
        /// </summary>
        public object order { get; set; }

        /// <summary>
        /// 分类标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Logo
        /// </summary>
        public string logo { get; set; }

        /// <summary>
        /// 子列表
        /// </summary>
        public List<ClassifyModel> ChildList { get; set; }

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool Selected { get; set; }

        /// <summary>
        /// 值
        /// </summary>
        public string Value { get; set; }

        Color UnderLineColorVal = Color.FromRgb(21, 72, 117);
        /// <summary>
        /// The setter raises "UnderLineColor" on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public Color UnderLineColor { get { return UnderLineColorVal; } set { UnderLineColorVal = value; OnPropertyChanged("UnderLineColor"); } }
        /// <summary>
        /// The public backing store starts at 15; writing it directly skips the notification that
        /// _FontSize raises.
        /// </summary>
        public double _FontSizeVal { get; set; } = 15;
        public double _FontSize { get { return _FontSizeVal; } set { _FontSizeVal = value; OnPropertyChanged("_FontSize"); } }

        /// <summary>
        /// Reads and writes Selected but notifies under the name "IsSelected".
        /// </summary>
        public bool IsSelected { get => Selected; set { Selected = value; this.OnPropertyChanged("IsSelected"); } }

        // 通知属性更改
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Callers pass names as string literals, so renaming a property means updating its
        /// notification string as well.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Name defaults to an empty string rather than null; neither property raises change events.
    /// </summary>
    public class ChatExtractedDataItem
    {
        public string Name { get; set; } = string.Empty;
        public double Value { get; set; }
    }

    /// <summary>
    /// 创作台卡片（艺术字 / 商品 / 音乐）的通用数据模型
    /// </summary>
    public class CreationCardItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to a fresh GUID in 32-hex-digit "N" form with no hyphens, so every card has a
        /// distinct Id until one is assigned.
        /// </summary>
        private string _id = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Every text field starts empty rather than null, so bindings and HasImage never see null
        /// before a first assignment.
        /// </summary>
        private string _title = string.Empty;
        private string _amount = string.Empty;
        private string _description = string.Empty;
        private string _imagePath = string.Empty;
        private string _imageUrl = string.Empty;
        private string _voiceText = string.Empty;
        private string _voicePath = string.Empty;
        private string _tag = string.Empty;
        private string _badge = string.Empty;

        /// <summary>唯一标识（由服务端 id 带入，缺省时自动生成）</summary>
        public string Id { get => _id; set { _id = value; OnPropertyChanged(); } }

        /// <summary>名称（highlightText / name / title）</summary>
        public string Title { get => _title; set { _title = value; OnPropertyChanged(); } }

        /// <summary>金额（艺术字 amount）</summary>
        public string Amount { get => _amount; set { _amount = value; OnPropertyChanged(); } }

        /// <summary>描述（highlightDesc / description）</summary>
        public string Description { get => _description; set { _description = value; OnPropertyChanged(); } }

        /// <summary>本地图片路径</summary>
        public string ImagePath
        {
            get => _imagePath;
            // Also raises HasImage, because that computed property has no setter of its own to
            // notify bindings.
            set { _imagePath = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasImage)); }
        }

        /// <summary>
        /// True only for a non-blank local path; ImageUrl has no effect on it.
        /// </summary>
        public bool HasImage => !string.IsNullOrWhiteSpace(ImagePath);

        /// <summary>原始资源 URL（品牌库 imageUrl）</summary>
        public string ImageUrl { get => _imageUrl; set { _imageUrl = value; OnPropertyChanged(); } }

        /// <summary>朗读文案（voiceText / description）</summary>
        public string VoiceText { get => _voiceText; set { _voiceText = value; OnPropertyChanged(); } }

        /// <summary>本地试听语音路径</summary>
        public string VoicePath { get => _voicePath; set { _voicePath = value; OnPropertyChanged(); } }

        /// <summary>风格标签（style / mood / highlightWord）</summary>
        public string Tag { get => _tag; set { _tag = value; OnPropertyChanged(); } }

        /// <summary>角标（tags.styleVariant / styleVariant）</summary>
        public string Badge { get => _badge; set { _badge = value; OnPropertyChanged(); } }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// 会员分类模型 - 与后端 membership_category 表一致
    /// </summary>
    public class MembershipCategory
    {
        /// <summary>
        /// 主键ID
        /// </summary>
        [JsonProperty("id")]
        public long Id { get; set; }

        /// <summary>
        /// 分类编码
        /// </summary>
        [JsonProperty("categoryCode")]
        public string CategoryCode { get; set; } = string.Empty;

        /// <summary>
        /// 分类名称
        /// </summary>
        [JsonProperty("categoryName")]
        public string CategoryName { get; set; } = string.Empty;

        /// <summary>
        /// 有效期天数
        /// </summary>
        [JsonProperty("durationDays")]
        public int DurationDays { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        [JsonProperty("remark")]
        public string Remark { get; set; } = string.Empty;

        /// <summary>
        /// 排序
        /// </summary>
        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        /// <summary>
        /// 状态（参考字典：1=启用，0=禁用）
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        [JsonProperty("createTime")]
        public string CreateTime { get; set; } = string.Empty;

        /// <summary>
        /// 更新时间
        /// </summary>
        [JsonProperty("updateTime")]
        public string UpdateTime { get; set; } = string.Empty;

        private bool _isSelected = false;

        /// <summary>
        /// 是否选中（本地状态，不上传后端）
        /// </summary>
        [JsonIgnore]
        public bool IsSelected
        {
            get => _isSelected;
            // Plain field access with no change notification; JsonIgnore keeps it out of both
            // reading and writing.
            set => _isSelected = value;
        }

        /// <summary>
        /// 获取格式化的有效期显示
        /// </summary>
        [JsonIgnore]
        public string DurationText
        {
            get
            {
                // Example: 30 days gives "30天"; zero or negative values give an empty string.
                if (DurationDays <= 0) return string.Empty;
                return $"{DurationDays}天";
            }
        }
    }
    /// <summary>
    /// Every reference member may be null, Type falls back to the enum's zero value when unset, and
    /// nothing raises change events.
    /// </summary>
    public class BackgroundEffectModel
    {
        public string? Id { get; set; }

        public string? Name { get; set; }

        public string? Icon { get; set; }

        public string? Description { get; set; }

        public Color? PrimaryColor { get; set; }

        public Color? GradientColor { get; set; }

        public EffectType Type { get; set; }

        public string? ImagePath { get; set; }

        public bool IsSelected { get; set; }

        public string? CurrentTime { get; set; }
    }

}
