namespace PelbeTro.Models.DTOS
{
    /// <summary>
    /// 单数据项，服务端返回的数据中最小化的展示单元（一系列年份数据项组成一个系列，年系列里图表用到）
    /// </summary>
    public class LocalPilotInfoDto
    {
        /// <summary>
        /// 服务端的value
        /// </summary>
        public double Value {  get; set; }

        /// <summary>
        /// 服务端的name
        /// </summary>
        public string Name { get; set; }=string.Empty;

        /// <summary>
        /// 服务端的TextColor
        /// </summary>
        public string ColorHex { get; set; } = "#5698c3";

        /// <summary>
        /// 服务端的视频封面
        /// </summary>
        public string VideoPicture {  get; set; }= string.Empty;

        /// <summary>
        /// 服务端的音频文件文件名（webapi）
        /// </summary>
        public string VoicePath { get; set; }= string.Empty;
    }
}
