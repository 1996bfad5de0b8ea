using System;
using SkiaSharp;

namespace PelbeTro.Service.VideoRender;

/// <summary>逐帧视频编码器</summary>
public interface IVideoFrameEncoder : IDisposable
{
    /// <summary>输出文件路径</summary>
    string OutputPath { get; }

    /// <summary>实际编码宽度</summary>
    int ActualWidth { get; }

    /// <summary>实际编码高度</summary>
    int ActualHeight { get; }

    /// <summary>实际帧率</summary>
    int ActualFps { get; }

    /// <summary>编码一帧</summary>
    void EncodeFrame(SKBitmap frame, int frameIndex);

    /// <summary>结束编码并写出文件</summary>
    void Finish();
}
