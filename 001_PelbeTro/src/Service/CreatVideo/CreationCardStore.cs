using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using PelbeTro.Models;

namespace PelbeTro.Service.CreatVideo;

/// <summary>创作卡片本地缓存（用 Preferences 存序列化 JSON）</summary>
public static class CreationCardStore
{
    private const string CacheKey = "CreationCardStore_Cards";
    private static readonly object _lock = new object();
    private static ObservableCollection<CreationCardItem>? _memoryCards;

    /// <summary>发送卡片变更通知，让所有使用旧拷贝的页面重新加载。</summary>
    private static void NotifyChanged()
    {
        try { WeakReferenceMessenger.Default.Send("changed", "CreationCardsChanged"); } catch { }
    }

    /// <summary>获取内存中缓存的卡片列表，没有则从本地加载</summary>
    public static ObservableCollection<CreationCardItem> Cards
    {
        get
        {
            if (_memoryCards == null)
            {
                lock (_lock)
                {
                    if (_memoryCards == null)
                    {
                        _memoryCards = Load();
                    }
                }
            }
            return _memoryCards;
        }
    }

    /// <summary>从 Preferences 加载卡片，没有则返回空列表</summary>
    public static ObservableCollection<CreationCardItem> Load()
    {
        try
        {
            var json = Preferences.Get(CacheKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(json))
            {
                var cards = JsonConvert.DeserializeObject<List<CreationCardItem>>(json);
                if (cards != null)
                {
                    return new ObservableCollection<CreationCardItem>(cards);
                }
            }
        }
        catch (Exception ex)
        {
            #if DEBUG
            System.Diagnostics.Debug.WriteLine($"卡片缓存读取失败: {ex.Message}");
            #endif
        }
        return new ObservableCollection<CreationCardItem>();
    }

    /// <summary>保存卡片列表到 Preferences</summary>
    public static void Save(IEnumerable<CreationCardItem> cards)
    {
        try
        {
            lock (_lock)
            {
                var list = cards?.ToList() ?? new List<CreationCardItem>();
                _memoryCards = new ObservableCollection<CreationCardItem>(list);
                var json = JsonConvert.SerializeObject(list);
                Preferences.Set(CacheKey, json);
            }
            NotifyChanged();
        }
        catch (Exception ex)
        {
            #if DEBUG
            System.Diagnostics.Debug.WriteLine($"卡片缓存保存失败: {ex.Message}");
            #endif
        }
    }

    /// <summary>追加一张卡片</summary>
    public static void AddCard(CreationCardItem card)
    {
        if (card == null) return;
        lock (_lock)
        {
            var current = Cards;
            current.Add(card);
            var json = JsonConvert.SerializeObject(current.ToList());
            Preferences.Set(CacheKey, json);
        }
        NotifyChanged();
    }

    /// <summary>删除一张卡片</summary>
    public static void RemoveCard(CreationCardItem card)
    {
        if (card == null) return;
        lock (_lock)
        {
            var current = Cards;
            current.Remove(card);
            var json = JsonConvert.SerializeObject(current.ToList());
            Preferences.Set(CacheKey, json);
        }
        NotifyChanged();
    }

    /// <summary>清空所有卡片</summary>
    public static void Clear()
    {
        lock (_lock)
        {
            Cards.Clear();
            Preferences.Remove(CacheKey);
        }
        NotifyChanged();
    }

    /// <summary>当前是否有卡片</summary>
    public static bool HasCards => Cards.Count > 0;
}
