using System.ComponentModel;
namespace PelbeTro.ViewModels;
/// <summary>热点话题分类标签：名称 + 是否选中（选中态由 SetSelectedCategory 统一改写）。</summary>
public class TopicCategoryItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public string Name { get; set; } = string.Empty;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
