/*
 * Holds the music library's categories and tracks for binding, plus two plain file records. Server
 * fields are plain auto-properties. The selection, preview, download and local-path members raise
 * PropertyChanged so list items update in place. Derived text such as DisplayName, DurationText
 * and Subtitle is computed on read and only refreshes where a setter raises it explicitly. The
 * flags are independent, so keeping one track playing or one category selected at a time is left
 * to the caller.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeTro.Models
{
    public class MusicCategoryModel : INotifyPropertyChanged
    {
        private bool _isSelected;

        public long Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Icon { get; set; }
        public string? Description { get; set; }
        public int TrackCount { get; set; }
        public bool IsAll { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Equal values return early, so setting the same selection again raises no event.
                if (_isSelected == value)
                    return;

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        /// <summary>
        /// Never refreshed by notifications, since Name and TrackCount raise none. For example,
        /// Name Piano with TrackCount 12 shows Piano 12, and a count of zero or less shows the name
        /// alone.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (TrackCount <= 0)
                    return Name;

                return Name + " " + TrackCount;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public class MusicTrackModel : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isPlaying;
        private bool _isDownloading;
        private string? _localPath;

        public long Id { get; set; }
        public long CategoryId { get; set; }
        public string? CategoryCode { get; set; }
        public string? CategoryName { get; set; }
        public string Title { get; set; } = "";
        public string? Artist { get; set; }
        public string? Mood { get; set; }
        public string? Tags { get; set; }
        public string Url { get; set; } = "";
        public int DurationMs { get; set; }
        /// <summary>
        /// Integer flag; Subtitle treats only 1 as featured.
        /// </summary>
        public int IsFeatured { get; set; }
        public bool IsBuiltin { get; set; }

        public string? LocalPath
        {
            get => _localPath;
            set
            {
                if (_localPath == value)
                    return;

                _localPath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LocalPath)));
            }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                if (_isPlaying == value)
                    return;

                _isPlaying = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPlaying)));
                // PreviewButtonText is derived from this flag, so it is raised too; without this
                // second event the button label would stay stale.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewButtonText)));
            }
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                if (_isDownloading == value)
                    return;

                _isDownloading = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDownloading)));
                // PreviewButtonText is raised here as well, because downloading overrides the play
                // label.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PreviewButtonText)));
            }
        }

        public string DurationText
        {
            get
            {
                // A duration of zero or less gives empty text rather than 0:00.
                if (DurationMs <= 0)
                    return "";

                System.TimeSpan span = System.TimeSpan.FromMilliseconds(DurationMs);
                // Minutes come from TotalMinutes rather than Minutes, so tracks over an hour keep
                // counting: 3725000 ms gives 62:05. Seconds are zero-padded, so 65000 ms gives
                // 1:05.
                return ((int)span.TotalMinutes) + ":" + span.Seconds.ToString("00");
            }
        }

        public string Subtitle
        {
            get
            {
                // Parts join in a fixed order: artist, mood, featured label, built-in label. For
                // example, Artist Band, Mood Calm and IsFeatured 1 give Band · Calm · 推荐.
                var parts = new List<string>();

                if (!string.IsNullOrWhiteSpace(Artist))
                    parts.Add(Artist!);
                if (!string.IsNullOrWhiteSpace(Mood))
                    parts.Add(Mood!);
                if (IsFeatured == 1)
                    parts.Add("推荐");
                if (IsBuiltin)
                    parts.Add("内置");

                // CategoryName is used only when no other part applies, so a track with only a
                // category still gets a subtitle.
                if (parts.Count == 0 && !string.IsNullOrWhiteSpace(CategoryName))
                    parts.Add(CategoryName!);

                return string.Join(" · ", parts);
            }
        }

        public string PreviewButtonText
        {
            get
            {
                // Downloading takes priority, so the button shows an ellipsis even while IsPlaying
                // is still true.
                if (IsDownloading)
                    return "…";
                return IsPlaying ? "■ 停止" : "► 试听";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public class MusicFile
    {
        public string? FileName { get; set; }
        public string? FullPath { get; set; }
    }

    /// <summary>
    /// Same shape as MusicFile but with a display label instead of a file name. Both values are
    /// nullable and unchecked.
    /// </summary>
    public class DisplayMusicFile
    {
        public string? DisplayName { get; set; }
        public string? FullPath { get; set; }
    }
}
