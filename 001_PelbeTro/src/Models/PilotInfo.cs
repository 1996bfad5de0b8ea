/*
 * Pairs a chart value with a name, paint, picture path and voice path, so one object can feed a
 * LiveChartsCore series and its labels. The numeric value lives in the ObservableValue base and is
 * set through the constructor. The extra setters raise this class's PropertyChanged on every
 * assignment, even when the value is unchanged.
 */
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.Painting;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelbeTro.Models
{
    public class PilotInfo : ObservableValue, INotifyPropertyChanged
    {
        private string _name;
        private string _videoPicture;
        private SolidColorPaint _paint;
        private string _voicePath = string.Empty;

        /// <summary>
        /// voicePath is optional and defaults to empty; the other arguments are stored as given,
        /// with no null checks.
        /// </summary>
        public PilotInfo(string name, double value, SolidColorPaint paint, string videoPicture, string voicePath = "") : base(value)
        {
            _name = name;
            _paint = paint;
            _videoPicture = videoPicture;
            _voicePath = voicePath;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        /// <summary>
        /// A public property despite the leading underscore. Its change event carries that exact
        /// name, so bindings must use it too.
        /// </summary>
        public string _VideoPicture
        {
            get { return _videoPicture; }
            set
            {
                _videoPicture = value;
                OnPropertyChanged(nameof(_VideoPicture));
            }
        }

        public SolidColorPaint Paint
        {
            get { return _paint; }
            set
            {
                _paint = value;
                OnPropertyChanged(nameof(Paint));
            }
        }

        public string VoicePath
        {
            get { return _voicePath; }
            set
            {
                _voicePath = value;
                OnPropertyChanged(nameof(VoicePath));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
