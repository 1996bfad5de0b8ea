/*
 * Holds the signed-in account's profile, experience levels and avatar paths, with UserLoginInfo
 * wrapping that profile together with the login token. Only Cover and CachedCover raise change
 * notifications, and each also raises EffectiveCover, so a bound avatar refreshes when either path
 * changes. The plain auto-properties change silently, so views bound to them do not update after
 * construction. The copy constructor clones every field from another instance.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeTro.Models;

public class UserModel:INotifyPropertyChanged
{
    private string? _cover;
    private string? _cachedCover;

    public event PropertyChangedEventHandler? PropertyChanged;

    public long uid { get; set; }           
    public string? Name { get; set; }            
    public string? NickName { get; set; }        
    public string? Phone { get; set; }           
    public int Gender { get; set; }          
    public string? Email { get; set; }           
    public string? Password { get; set; }        
    public string? idCard { get; set; }      
    public DateTime  LoginTimeLine { get; set; }      

    public bool IsLogin { get; set; }
    public long Exp { get; set;  }
    public int Level { get; set; }
    public bool IsContentUp  { get; set; }
    public long UpExp { get; set;   }
    public int UpLevel { get; set;  }

    public string? Cover
    {
        get => _cover;
        // EffectiveCover has no setter of its own, so this setter must announce it too; otherwise
        // bindings would keep showing the old avatar.
        set
        {
            _cover = value;
            OnPropertyChanged(nameof(Cover));
            OnPropertyChanged(nameof(EffectiveCover));
        }
    }

    /// <summary>
    /// 当前登录账号的 COS 头像缓存地址。
    /// 切换账号时为 null，确保不会显示上一个账号缓存的头像。
    /// </summary>
    public string? CachedCover
    {
        get => _cachedCover;
        // Raises the same two notifications as Cover, because EffectiveCover prefers this value
        // over Cover.
        set
        {
            _cachedCover = value;
            OnPropertyChanged(nameof(CachedCover));
            OnPropertyChanged(nameof(EffectiveCover));
        }
    }

    /// <summary>
    /// 优先显示当前账号缓存的 COS 头像；没有缓存时再显示当前账号登录返回的头像。
    /// </summary>
    public string EffectiveCover => CachedCover ?? Cover ?? "me.png";

    public UserModel()
    {
    }

    public UserModel(UserModel? source)
    {
        // A null source leaves every property at its default instead of throwing. Cover and
        // CachedCover are assigned through their setters, but no handler can be attached to a new
        // instance yet, so those events reach nobody.
        if (source == null) return;

        uid = source.uid;
        Name = source.Name;
        NickName = source.NickName;
        Phone = source.Phone;
        Gender = source.Gender;
        Email = source.Email;
        Password = source.Password;
        idCard = source.idCard;
        LoginTimeLine = source.LoginTimeLine;
        Cover = source.Cover;
        CachedCover = source.CachedCover;
        IsLogin = source.IsLogin;
        Exp = source.Exp;
        Level = source.Level;
        IsContentUp = source.IsContentUp;
        UpExp = source.UpExp;
        UpLevel = source.UpLevel;
    }

    /// <summary>
    /// CallerMemberName supplies the caller's name only when no name is passed. The setters above
    /// pass names explicitly because each one raises two properties.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// UserId returns an empty string when UserInfo is null or uid is zero or negative, because the
/// lifted comparison null &gt; 0 is false. For example, uid 42 gives "42".
/// </summary>
public class UserLoginInfo
{
    /// <summary>
    /// 登录 token。
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// token 过期时间。
    /// </summary>
    public string? ExpireTime { get; set; }

    /// <summary>
    /// 登录账号信息。
    /// </summary>
    public UserModel? UserInfo { get; set; }

    /// <summary>
    /// 给历史代码兼容的账号 Id。
    /// </summary>
    public string UserId => UserInfo?.uid > 0 ? UserInfo.uid.ToString() : string.Empty;
}
