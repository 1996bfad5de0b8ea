using System.Speech.Synthesis;
using NAudio.Wave;
using Point = System.Windows.Point;

namespace PelbeTro.Service
{
    /// <summary>
    /// 已生成、待混音的一段话语音。
    /// </summary>
    public class VoiceCue
    {
        /// <summary>
        /// 说话时刻，单位毫秒，相对视频开头。
        /// </summary>
        public long StartMs { get; set; }

        /// <summary>
        /// 这段话对应的名称。
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 这段话的语音文件路径。
        /// </summary>
        public string VoicePath { get; set; } = string.Empty;
    }
}
