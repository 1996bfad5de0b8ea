/*
 * Page that keeps the music service handed to its constructor, typed only as object.
 */
using Microsoft.Maui.Controls;

namespace PelbeTro.Pages.Model
{
    /// <summary>
    /// 背景音乐选择页。
    /// </summary>
    public class MusicSelectPopup : Page
    {
        public object MusicService { get; }

        public MusicSelectPopup(object musicService)
        {
            MusicService = musicService;
        }
    }
}
