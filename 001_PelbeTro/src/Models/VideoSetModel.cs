using System;

namespace PelbeTro.Models
{
    /// <summary>
    /// 视频设置的各个参数
    /// </summary>
    public class VideoSetModel
    {
        /// <summary>
        /// 视频类型唯一id
        /// </summary>
        public long TypeId { get; set; }
        /// <summary>
        /// 视频类型名称
        /// </summary>
        public String TypeName { get; set; }
        /// <summary>
        /// 视频标题
        /// </summary>
        public String MainTitle { get; set; }
        /// <summary>
        /// 视频副标题1
        /// </summary>
        public String SubTitle1 { get; set; }
        /// <summary>
        /// 视频副标题2
        /// </summary>
        public String SubTitle2 { get; set; }
        /// <summary>
        /// 视频封面
        /// </summary>
        public String VideoCoverUrl { get; set; }
        /// <summary>
        /// 发布的视频描述
        /// </summary>
        public String VideoDescription { get; set; }
        /// <summary>
        /// 选中的扩展分类，用于工作台自动打开扩展区并回填分类
        /// </summary>
        public String SelectedClassify { get; set; }
        /// <summary>
        /// 是否开启引用视频（Quote video）
        /// </summary>
        public bool IsQuotevOpen { get; set; }
    }
}
