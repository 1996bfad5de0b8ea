/*
 * Contract for sending a video, its cover image and its publish details to a server, each call
 * carrying an access token. ReleaseContent takes the cover and the video URL as plain strings.
 */
using PelbeTro.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PelbeTro.Service.CreatVideo
{
    public interface IUploadVideo
    {
        Task<UploadVideoResponse> UploadVideotoServer(string filePath, string accessToken);
        Task<string> UploadVideoCoverAsync(string photoPath, string token);
        String UploadVideoCover(FileStream coverStream, string photoPath, string token);
        Task<RequestModel> ReleaseContent(string videoCover, string describe, string dataSource, string phone, string title, long typeId, string videoUrl, string accessToken);
    }
}
