/*
 * Lists the particle kinds for full-screen effects. No member has an explicit value, so each
 * number follows declaration order, and inserting a member mid-list shifts every later number
 * wherever the value is kept as an integer.
 */
namespace PelbeTro.Models
{
    /// <summary>全屏特效粒子类型</summary>
    public enum EffectType
    {
        /// <summary>
        /// None is value 0, so default(EffectType) means no particle effect.
        /// </summary>
        None,
        /// <summary>雪花 ❄</summary>
        Snow,
        /// <summary>花瓣 🌸</summary>
        Flowers,
        /// <summary>枫叶 🍁</summary>
        Leaves,
        /// <summary>金币 💰</summary>
        Money,
        /// <summary>爱心 ♥</summary>
        Hearts,
        /// <summary>星星 ★</summary>
        Stars,
        /// <summary>气泡 🫧</summary>
        Bubbles,
        /// <summary>彩纸 🎊</summary>
        Confetti,
        /// <summary>樱花 🌺</summary>
        Petals,
        /// <summary>钻石 💎</summary>
        Diamonds,
        /// <summary>金币 🪙</summary>
        Coins,
        /// <summary>萤火虫 🦟</summary>
        Fireflies,
        /// <summary>闪光 ✨</summary>
        Sparkles,
        /// <summary>彩虹 🌈</summary>
        Rainbow,
        /// <summary>水晶 ✧</summary>
        Crystals,
        /// <summary>小猪 🐖</summary>
        Pig,
        /// <summary>狗头 🐶</summary>
        DogHead,
        /// <summary>笑着哭 😂</summary>
        LaughCry,
        /// <summary>小狗戴帽 🐶🎩</summary>
        Dog_GreenHat,
        /// <summary>笑脸 😀</summary>
        Grinning,
        /// <summary>大笑 😂</summary>
        Laugh
    }
}
