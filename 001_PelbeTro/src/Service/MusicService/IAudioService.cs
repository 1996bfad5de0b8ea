using System;
using System.Threading.Tasks;

namespace PelbeTro.Service.MusicService;

/// <summary>音频文件读取服务</summary>
public interface IAudioService
{
    /// <summary>读取音频文件的原始字节</summary>
    Task<byte[]> ReadAudioDataAsync(string filePath);

    /// <summary>获取音频文件时长</summary>
    TimeSpan GetAudioDuration(string filePath);
}
